/*
 * Checks that loading the plugin into the shared host adds four pet goods to the terminal shop in
 * a fixed order and two cushions to the ship unlockables, and that the plugin finds a buy node for
 * each of the six compact item words.
 */
using CozyPet;
using CozyPet.Example;
using Xunit;

[Collection("host")]
public class StartTests
{
    readonly Host host;
    public StartTests(HostFixture fixture) { host = fixture.Host; }

    [Fact]
    public void LoadedPluginPutsSuppliesAndCushionsInTheShop()
    {
        var names = System.Array.ConvertAll(host.Terminal.buyableItemsList, i => i.itemName);
        // Assert.Equal compares arrays by count and order, so any extra, missing or reordered
        // buyable item fails here.
        Assert.Equal(new[] { "Dog Food", "Cat Food", "Dog Carrier", "Cat Carrier" }, names);
        Assert.Contains(host.Round.unlockablesList.unlockables, u => u.unlockableName == "Dog Cushion");
        Assert.Contains(host.Round.unlockablesList.unlockables, u => u.unlockableName == "Cat Cushion");
        foreach (var target in new[] { "dogfood", "catfood", "dogcarrier", "catcarrier", "dogcushion", "catcushion" })
            Assert.NotNull(CozyPetPlugin.FindShopNode(host.Terminal, "buy", target));
    }
}
