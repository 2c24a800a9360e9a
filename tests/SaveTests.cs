/*
 * Checks the pet save, which keeps one JSON file per save slot in the CozyPet folder under the
 * config folder. Tests take off to write a slot, switch the game's current save file to load one,
 * and reset the ship or press the delete button to clear one. The load test clears its pets and
 * switches back to slot 1 in finally, so later tests see the usual slot.
 */
using System.IO;
using System.Linq;
using CozyPet;
using CozyPet.Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("host")]
public class SaveTests
{
    readonly Host host;
    readonly string folder;

    public SaveTests(HostFixture fixture)
    {
        host = fixture.Host;
        folder = Path.Combine(fixture.ConfigFolder, "CozyPet");
        fixture.Land();
    }

    JObject Saved(string slot) => JObject.Parse(File.ReadAllText(Path.Combine(folder, slot + ".json")));

    [Fact]
    public void TakeoffGivesTheDayBonusAndTheHostSavesTheRosterInOrbit()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        string me = PetWorld.KeyOf(host.Player);
        host.Round.ShipLeave();
        host.Frames(300);
        Assert.True(host.Round.inShipPhase);
        // After takeoff the dog has 40 XP and 2 affection, and slot 1's file holds the same
        // values.
        Assert.Equal(40, dog.Xp);
        Assert.Equal(2, dog.AffectionOf(me));
        var pet = Assert.Single(Saved("LCSaveFile1")["Pets"]);
        Assert.Equal(40, (int)pet["Xp"]);
        Assert.Equal(2, (int)pet["Affection"][me]);
    }

    [Fact]
    public void SavedRosterIsLoadedForItsSlotWithMissingValuesFilledIn()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "LCSaveFile3.json"),
            "{\"Pets\": [{\"Species\": 7, \"Name\": \"  Mimi the Great \", \"Level\": 3, \"Xp\": 0, \"Hp\": 0, \"Hunger\": -1}]}");
        var save = GameNetworkManager.Instance;
        save.currentSaveFileName = "LCSaveFile3";
        try
        {
            host.Frames(2);
            var cat = Assert.Single(PetWorld.Active.AllPetsList());
            // Bad values are replaced: HP 0 becomes 40, the level 3 MaxHp; XP 0 becomes 250;
            // hunger -1 becomes 80. The name is trimmed and then cut to ten characters.
            Assert.Equal((PetSpecies.Cat, "Mimi the G", 3, 40, 40, 250, 80f), (cat.Species, cat.Name, cat.Level, cat.Hp, cat.MaxHp, cat.Xp, cat.Hunger));
        }
        finally
        {
            host.Key("F11");
            save.currentSaveFileName = "LCSaveFile1";
            host.Frames(2);
        }
    }

    [Fact]
    public void ResettingTheShipOrDeletingTheSaveFileClearsThePetSave()
    {
        host.Key("F9");
        GameNetworkManager.Instance.SaveGame();
        Assert.Single(Saved("LCSaveFile1")["Pets"]);
        // Resetting the ship empties the roster and also removes slot 1's file.
        host.Round.ResetShip();
        Assert.Empty(PetWorld.Active.AllPetsList());
        Assert.False(File.Exists(Path.Combine(folder, "LCSaveFile1.json")));

        File.WriteAllText(Path.Combine(folder, "LCSaveFile2.json"), "{\"Pets\": []}");
        var button = new GameObject("DeleteFile").AddComponent<DeleteFileButton>();
        // Setting fileToDelete to 1 clears LCSaveFile2.json, and LCSaveFile2.fresh exists
        // afterward.
        button.fileToDelete = 1;
        button.DeleteFile();
        Assert.False(File.Exists(Path.Combine(folder, "LCSaveFile2.json")));
        Assert.True(File.Exists(Path.Combine(folder, "LCSaveFile2.fresh")));
    }
}
