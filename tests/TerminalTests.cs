/*
 * Drives the shared host's terminal with typed commands and checks the store page, credits,
 * deliveries, unlocked furniture, the pet roster and the save file. The constructor runs before
 * each test, resetting credits to 1000 and the language to English, and typing "deny" to answer
 * any confirmation a previous test left open.
 */
using System.IO;
using System.Linq;
using CozyPet;
using CozyPet.Example;
using UnityEngine;
using Xunit;

[Collection("host")]
public class TerminalTests
{
    readonly HostFixture fixture;
    readonly Host host;

    public TerminalTests(HostFixture fixture)
    {
        this.fixture = fixture;
        host = fixture.Host;
        host.Terminal.groupCredits = 1000;
        CozyPetPlugin.Language.Value = "English";
        host.Type("deny");
    }

    /// <summary>
    /// Starts a round, waits one frame, then counts the scene's supply items of one kind. Tests
    /// take this count before buying, so deliveries from earlier tests on the shared host don't
    /// change the result.
    /// </summary>
    int Delivered(SupplyKind kind)
    {
        host.Round.StartGame();
        host.Frames(1);
        return Object.FindObjectsOfType<PetSupplyItem>().Count(i => i.Kind == kind);
    }

    [Fact]
    public void StorePageListsPetGoodsWithPricesInTheViewersLanguage()
    {
        string page = host.Type("store");
        Assert.Contains("* Dog Food  //  Price: $15", page);
        Assert.Contains("* Cat Carrier  //  Price: $120", page);
        Assert.Contains("* Dog Cushion  //  Price: $60", page);

        CozyPetPlugin.Language.Value = "Korean";
        page = host.Type("store");
        Assert.Contains("강아지 사료", page);
        Assert.Contains("강아지 쿠션", page);
    }

    [Fact]
    public void BuyingChargesPriceTimesAmountAndDeliversOnLanding()
    {
        int before = Delivered(SupplyKind.DogFood);
        host.Type("buy dog food 2");
        host.Type("confirm");
        // Two dog foods at $15 each: 1000 - 2 × 15 = 970.
        Assert.Equal(970, host.Terminal.groupCredits);
        Assert.Equal(before + 2, Delivered(SupplyKind.DogFood));
    }

    [Fact]
    public void LooseWordingAndKoreanAliasesReachTheSameItems()
    {
        int cat = Delivered(SupplyKind.CatFood);
        host.Type("buy 고양이사료 2");
        host.Type("confirm");
        // Upper case and a hyphen still resolve to the dog carrier.
        host.Type("BUY DOG-CARRIER");
        host.Type("confirm");
        // Two cat foods cost 30 and one carrier costs 120, leaving 850.
        Assert.Equal(1000 - 30 - 120, host.Terminal.groupCredits);
        Assert.Equal(cat + 2, Delivered(SupplyKind.CatFood));
    }

    [Fact]
    public void TooFewCreditsAndUnknownWordsGetTheHostsRefusal()
    {
        host.Terminal.groupCredits = 10;
        Assert.Contains("You could not afford these items!", host.Type("buy dog food"));
        // A refused purchase leaves the 10 credits untouched.
        Assert.Equal(10, host.Terminal.groupCredits);
        Assert.Contains("That word is not known.", host.Type("hello"));
    }

    [Fact]
    public void CushionIsBoughtAsShipFurnitureAndLeavesTheStore()
    {
        host.Type("buy cat cushion");
        host.Type("confirm");
        // The cat cushion costs 60, so 1000 - 60 = 940.
        Assert.Equal(940, host.Terminal.groupCredits);
        Assert.True(host.Round.unlockablesList.unlockables.First(u => u.unlockableName == "Cat Cushion").hasBeenUnlockedByPlayer);
        Assert.Contains(Object.FindObjectsOfType<PetCushionFurniture>(), c => c.Kind == SupplyKind.CatCushion);
        // Once unlocked, the cushion is no longer on the store page.
        Assert.DoesNotContain("Cat Cushion", host.Type("store"));
    }

    [Fact]
    public void DeletingAPetAsksFirstThenRemovesItFromRosterAndSave()
    {
        CozyPetPlugin.TestKeys.Value = true;
        host.Key("F9");
        // The roster is counted after F9 is pressed with test keys on, and both delete attempts
        // below are measured against this count.
        int pets = PetWorld.Active.AllPetsList().Count;
        host.Type("delete 1");
        Assert.Contains("Cancelled.", host.Type("deny"));
        Assert.Equal(pets, PetWorld.Active.AllPetsList().Count);

        // Without a number, "delete" asks for one, and the number typed next brings the
        // confirmation prompt.
        host.Type("delete");
        Assert.Contains("Really delete", host.Type("1"));
        host.Type("confirm");
        Assert.Equal(pets - 1, PetWorld.Active.AllPetsList().Count);
        // The frames give the save time to be written before the file is read.
        host.Frames(5);
        string save = File.ReadAllText(Path.Combine(fixture.ConfigFolder, "CozyPet", "LCSaveFile1.json"));
        // Splitting on "Name" gives one more piece than there are matches, so 3 names give 4
        // pieces.
        Assert.Equal(pets - 1, save.Split("\"Name\"").Length - 1);
    }
}
