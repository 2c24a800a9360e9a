/*
 * Drives the pet HUD through the shared host: keys, mouse wheel and clicks go in, and the tests
 * read back the text GUI recorded as drawn along with the pets' state. The constructor gives the
 * crew 1000 credits and English text, then lands, so each test starts with no pets and empty
 * hands. Renaming goes through one helper that opens the naming panel from the command menu, types
 * into it and closes it with a given key. The bitmap font test uses no host state at all.
 */
using CozyPet;
using CozyPet.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("host")]
public class HudTests
{
    readonly Host host;

    public HudTests(HostFixture fixture)
    {
        host = fixture.Host;
        host.Terminal.groupCredits = 1000;
        CozyPetPlugin.Language.Value = "English";
        fixture.Land();
    }

    [Fact]
    public void CommandMenuPicksWithWheelAndClickAndHoldsBackTheGamesInput()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        host.Type("buy dog food");
        host.Type("confirm");
        host.Round.StartGame();
        host.Frames(1);
        host.Key("E");
        var food = host.Player.currentlyHeldObjectServer;
        int slot = host.Player.currentItemSlot;

        host.Key("T");
        Assert.True(PetWorld.MenuOpen);
        Assert.Contains("[3]  Fetch to me", GUI.Drawn);
        // The emote is tried while the menu is open, and the test expects the game to hold it
        // back.
        host.Player.PerformEmote(1);
        Assert.False(host.Player.performingEmote);
        Mouse.Scroll(-1f);
        host.Frames(1);
        Mouse.Scroll(-1f);
        host.Frames(1);
        // The wheel moved the menu's selection and not the held item, so the item slot is
        // unchanged.
        Assert.Equal(slot, host.Player.currentItemSlot);
        Mouse.PressLeft();
        host.Frames(40);
        Assert.False(PetWorld.MenuOpen);
        Assert.Equal(PetCommand.Fetch, dog.Command);
        // The click picks the highlighted entry and is not taken as using the held food.
        Assert.Same(food, host.Player.currentlyHeldObjectServer);

        // Two presses of T open and close the menu with no pick, so the command stays Fetch.
        host.Key("T");
        host.Key("T");
        Assert.False(PetWorld.MenuOpen);
        Assert.Equal(PetCommand.Fetch, dog.Command);
        host.Key("T");
        host.Key("2");
        Assert.Equal(PetCommand.Stay, dog.Command);
        host.Player.DespawnHeldObject();

        // A key whose name has inner capitals serves as the command key too.
        CozyPetPlugin.CommandKey.Value = "LeftShift";
        host.Key("LeftShift");
        bool opened = PetWorld.MenuOpen;
        host.Key("LeftShift");
        // The key is set back before the assert, so a failure does not leave LeftShift as the
        // command key for later tests.
        CozyPetPlugin.CommandKey.Value = "T";
        Assert.True(opened);
    }

    void Rename(string typed, string key)
    {
        host.Key("T");
        host.Key("5");
        Assert.True(PetWorld.NamingOpen);
        GUI.TypeNext = typed;
        host.Frames(1);
        host.Frames(20);
        host.Key(key);
        host.Frames(5);
        Assert.False(PetWorld.NamingOpen);
    }

    [Fact]
    public void NamingPanelCleansTheTypedNameCancelsOnEscapeAndEmptyMeansTheDefault()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        Rename("Mr Fluffy Pants", "enter");
        Assert.Equal("Mr Fluffy", dog.Name);
        // Ten backspaces clear the nine-letter name, and escape then throws the whole edit away.
        Rename(new string('\b', 10), "escape");
        Assert.Equal("Mr Fluffy", dog.Name);
        Rename(new string('\b', 10), "enter");
        // Enter on an empty field stores an empty name, and the card falls back to the species
        // default.
        Assert.Equal("", dog.Name);
        Assert.Equal("Doggy", dog.DisplayName);
    }

    [Fact]
    public void PetCardsShowNameLevelAndHpUnlessTurnedOffAndToastsTellWhatHappened()
    {
        host.Key("F10");
        // Toasts left from earlier tests show first, each for a few seconds.
        for (int i = 0; i < 1000 && !GUI.Drawn.Contains("A cat joined you!"); i++) host.Frames(1);
        Assert.Contains("A cat joined you!", GUI.Drawn);
        Assert.Contains("Kitty", GUI.Drawn);
        Assert.Contains("Lv.1", GUI.Drawn);
        Assert.Contains("30 / 30", GUI.Drawn);
        // With ShowHud off, the card's level text is gone within one frame.
        CozyPetPlugin.ShowHud.Value = false;
        host.Frames(1);
        Assert.DoesNotContain("Lv.1", GUI.Drawn);
        CozyPetPlugin.ShowHud.Value = true;
        host.Key("F7");
        Assert.Contains("Lv.2", GUI.Drawn);
    }

    [Fact]
    public void BitmapFontDrawsOnlyTextItHasEveryGlyphFor()
    {
        Assert.True(BitmapText.CanDraw("Save (Enter)"));
        Assert.False(BitmapText.CanDraw("저장"));
        // Three glyphs measure 60.
        Assert.Equal(60f, BitmapText.Measure("Rex"));
        // The particle follows the last syllable: 강아지 ends in a vowel and takes 가, while 곰 ends in
        // a consonant and takes 이.
        Assert.Equal("강아지가", BitmapText.Josa("강아지", "이", "가"));
        Assert.Equal("곰이", BitmapText.Josa("곰", "이", "가"));
    }
}
