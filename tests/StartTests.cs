using System.IO;
using CozyPet;
using CozyPet.Example;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadedPluginPutsSuppliesAndCushionsInTheShop()
    {
        var host = Host.Start(Path.Combine(Path.GetTempPath(), "CozyPetTests", "config"));

        var names = System.Array.ConvertAll(host.Terminal.buyableItemsList, i => i.itemName);
        Assert.Equal(new[] { "Dog Food", "Cat Food", "Dog Carrier", "Cat Carrier" }, names);
        Assert.Contains(host.Round.unlockablesList.unlockables, u => u.unlockableName == "Dog Cushion");
        Assert.Contains(host.Round.unlockablesList.unlockables, u => u.unlockableName == "Cat Cushion");
        foreach (var target in new[] { "dogfood", "catfood", "dogcarrier", "catcarrier", "dogcushion", "catcushion" })
            Assert.NotNull(CozyPetPlugin.FindShopNode(host.Terminal, "buy", target));
    }
}
