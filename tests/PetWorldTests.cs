/*
 * Exercises pets end to end on the shared host: buying and using supplies, following, fetching,
 * feeding, fighting, fainting, carrying, doors, test keys, the self test, the pose editor and
 * takeoff. The constructor gives 1000 credits and English text, types deny at the terminal and
 * lands, so each test begins with no pets, monsters or cushions and with empty hands. Helpers
 * build on each other: BuyAndGrab buys, lands and picks up; Use clicks and waits; FaintedDog,
 * PickUp and PutDownAt lead into carrying; Until ticks frames up to a bound. Tests that change
 * config values set them back at their end or in finally.
 */
using System.Linq;
using CozyPet;
using CozyPet.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("host")]
public class PetWorldTests
{
    readonly Host host;

    readonly HostFixture fixture;

    public PetWorldTests(HostFixture fixture)
    {
        this.fixture = fixture;
        host = fixture.Host;
        host.Terminal.groupCredits = 1000;
        CozyPetPlugin.Language.Value = "English";
        host.Type("deny");
        fixture.Land();
    }

    // Buys an item at the terminal, lands, and picks it up (E).
    PetSupplyItem BuyAndGrab(string item)
    {
        host.Type("buy " + item);
        host.Type("confirm");
        // Landing after the purchase delivers the item; one frame later E picks it up, and the
        // held object is cast to the supply type.
        host.Round.StartGame();
        host.Frames(1);
        host.Key("E");
        return (PetSupplyItem)host.Player.currentlyHeldObjectServer;
    }

    void Use()
    {
        Mouse.PressLeft();
        // The test waits 40 frames after the click before it reads any state.
        host.Frames(40);
    }

    [Fact]
    public void OpeningABoughtCarrierGivesThatPetAndUsesUpTheCarrier()
    {
        var carrier = BuyAndGrab("cat carrier");
        Assert.Equal(SupplyKind.CatCarrier, carrier.Kind);
        Use();
        var pet = Assert.Single(PetWorld.Active.AllPetsList());
        Assert.Equal(PetSpecies.Cat, pet.Species);
        Assert.Null(host.Player.currentlyHeldObjectServer);
        // Unity's overloaded == reports a destroyed object as null, so this checks that the
        // carrier was used up.
        Assert.True(carrier == null);
    }

    [Fact]
    public void DeliveredCarrierHasItsSleepingPetInside()
    {
        var carrier = BuyAndGrab("dog carrier");
        Assert.NotNull(carrier.transform.Find("Model/CozyPet_CarrierPet"));
        host.Player.DespawnHeldObject();
    }

    [Fact]
    public void CarrierIsKeptWhenTheShipHasItsMostPets()
    {
        // F9 and F10 add a dog and a cat, and the test treats these two pets as the ship's most.
        host.Key("F9");
        host.Key("F10");
        Assert.Equal(2, PetWorld.Active.AllPetsList().Count);
        var carrier = BuyAndGrab("dog carrier");
        Use();
        Assert.Equal(2, PetWorld.Active.AllPetsList().Count);
        Assert.Same(carrier, host.Player.currentlyHeldObjectServer);
    }

    [Fact]
    public void PetFollowsItsWalkingOwnerAndIsBroughtAboardInTheShipPhase()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        // The owner walks to (20, 0); after 200 frames the dog must be between 1 and
        // FollowDistance + 0.5 from it.
        host.Walk(20f, 0f);
        host.Frames(200);
        float gap = Vector3.Distance(dog.Go.transform.position, host.Player.transform.position);
        Assert.InRange(gap, 1f, CozyPetPlugin.FollowDistance.Value + 0.5f);

        // A single frame of ship phase is enough to move the pet to (0, 0, -1.5).
        host.Round.inShipPhase = true;
        host.Frames(1);
        host.Round.inShipPhase = false;
        Assert.Equal(new Vector3(0f, 0f, -1.5f), dog.Go.transform.position);
    }

    [Fact]
    public void FetchingPetBringsLightScrapBackAndLeavesWhatIsTooHeavyForItsLevel()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        // T and then 3 pick Fetch from the command menu.
        host.Key("T");
        host.Key("3");
        Assert.Equal(PetCommand.Fetch, dog.Command);
        host.Frames(350);
        Assert.Equal("Bell", dog.Carried.itemProperties.itemName);
        Assert.InRange(Vector3.Distance(dog.Go.transform.position, host.Player.transform.position), 0f, 2.5f);

        host.Key("E");
        host.Frames(2);
        Assert.Equal("Bell", host.Player.currentlyHeldObjectServer.itemProperties.itemName);
        Assert.Null(dog.Carried);
        // Handing over the bell leaves the dog at 30 XP.
        Assert.Equal(30, dog.Xp);
        // In 300 more frames the dog picks up nothing else, which the test takes to mean the
        // remaining scrap is too heavy for it.
        host.Frames(300);
        Assert.Null(dog.Carried);
        Assert.Null(dog.Target);
        host.Player.DespawnHeldObject();
    }

    [Fact]
    public void FeedingTheRightFoodFillsHungerWithAffectionOnceAndXpTwiceADay()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        string me = PetWorld.KeyOf(host.Player);
        int affection = dog.AffectionOf(me);
        var xp = new int[3];
        for (int meal = 0; meal < 3; meal++)
        {
            // Each meal starts at hunger 10, and the right food brings it to 70.
            dog.Hunger = 10f;
            BuyAndGrab("dog food");
            Use();
            Assert.Equal(70f, dog.Hunger);
            Assert.Null(host.Player.currentlyHeldObjectServer);
            xp[meal] = dog.Xp;
        }
        // Three meals raise affection by 3, and XP reads 15, 30, 30: the first two meals give 15
        // each and the third gives none.
        Assert.Equal(affection + 3, dog.AffectionOf(me));
        Assert.Equal(new[] { 15, 30, 30 }, xp);
    }

    [Fact]
    public void WrongFoodUpsetsThePetAndStaysInHand()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        string me = PetWorld.KeyOf(host.Player);
        // Affection starts at 50 so the drop can be seen: wrong food takes 5, down to 45, and
        // hunger stays at 10.
        dog.AddAffection(me, 50);
        dog.Hunger = 10f;
        var food = BuyAndGrab("cat food");
        Use();
        Assert.Equal(10f, dog.Hunger);
        Assert.Equal(45, dog.AffectionOf(me));
        Assert.Same(food, host.Player.currentlyHeldObjectServer);
        host.Player.DespawnHeldObject();
    }

    // Ticks until the condition holds, at most 30 s of frames.
    bool Until(System.Func<bool> done)
    {
        for (int i = 0; i < 1500 && !done(); i++) host.Frames(1);
        // done is asked once more so the result is still correct when the loop stopped at its
        // bound.
        return done();
    }

    [Fact]
    public void DogBitesAMonsterNearItsOwnerUntilItDies()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        // At level 10 the dog is expected to kill a monster with 2 HP without fainting.
        dog.Level = 10;
        var monster = host.Enemy(3f, 3f);
        monster.enemyHP = 2;
        Assert.True(Until(() => monster.isEnemyDead));
        Assert.False(dog.Fainted);
    }

    // A dog with 8 HP that a quick monster (that cannot die) knocks out; the monster then leaves.
    Pet FaintedDog()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        dog.Hp = 8;
        var monster = host.Enemy(2f, 2f);
        // The monster cannot die and moves at speed 30, so the dog with 8 HP faints instead of
        // winning.
        monster.enemyType.canDie = false;
        monster.agent.speed = 30f;
        Assert.True(Until(() => dog.Fainted));
        Object.Destroy(monster.gameObject);
        return dog;
    }

    [Fact]
    public void HurtPetFaintsAtZeroHpAndLiesStill()
    {
        var dog = FaintedDog();
        Assert.Equal(0, dog.Hp);
        Assert.Equal(PetCommand.Stay, dog.Command);
        Vector3 where = dog.Go.transform.position;
        host.Frames(100);
        // 100 frames later the fainted pet has not moved.
        Assert.Equal(where, dog.Go.transform.position);

        // Off screen, its marker's name sits at the screen edge on the pet's side: at the top
        // when the pet is a floor above, on the right when it lies behind the player to the right.
        var me = host.Player.transform;
        Rect Marker(Vector3 playerAt)
        {
            me.position = playerAt;
            host.Frames(1);
            // The label is found by its text (the display name and a space, ending in m), and its
            // rectangle is read at the same index in DrawnAt.
            return GUI.DrawnAt[GUI.Drawn.FindIndex(t => t.StartsWith(dog.DisplayName + " ") && t.EndsWith("m"))];
        }
        // GUI y grows downward, so the top half of the screen is 0 to height / 2.
        Assert.InRange(Marker(where - me.up * 20f - me.forward * 3f).center.y, 0f, Screen.height / 2f);
        Assert.InRange(Marker(where - me.right * 3f + me.forward * 3f).center.x, Screen.width / 2f, Screen.width);
    }

    // Walks to the fainted pet and picks it up (E).
    void PickUp(Pet dog)
    {
        Vector3 at = dog.Go.transform.position;
        // The player stops 1 unit short of the pet on z before pressing E.
        host.Walk(at.x, at.z - 1f);
        host.Key("E");
        host.Frames(2);
        Assert.Equal(host.Player.actualClientId, dog.CarriedBy);
    }

    // Carries the held pet to (x, z) and puts it down (G).
    void PutDownAt(Pet dog, float x, float z)
    {
        host.Walk(x, z);
        // While carried, the pet stays within 1.5 of the player.
        Assert.InRange(Vector3.Distance(dog.Go.transform.position, host.Player.transform.position), 0f, 1.5f);
        host.Frames(100);
        host.Key("G");
        host.Frames(2);
        // NoCarrier in CarriedBy means the pet is back on the ground.
        Assert.Equal(Pet.NoCarrier, dog.CarriedBy);
    }

    [Fact]
    public void FaintedPetIsPickedUpWithInteractCarriedAndPutDownWithG()
    {
        var dog = FaintedDog();
        PickUp(dog);
        PutDownAt(dog, 0f, -3f);
        Assert.True(dog.Fainted);
        Assert.False(dog.Resting);
        Assert.Single(PetWorld.Active.AllPetsList());
    }

    [Fact]
    public void FaintedPetIsPickedUpWithAnItemInHandWhichStaysInItsSlot()
    {
        var dog = FaintedDog();
        var food = BuyAndGrab("dog food");
        PickUp(dog);
        // Picking up the pet empties the hands, and the food stays in the item slots.
        Assert.Null(host.Player.currentlyHeldObjectServer);
        Assert.Contains(food, host.Player.ItemSlots);
    }

    [Fact]
    public void FaintedPetLaidOnItsCushionComesRoundAndHeals()
    {
        host.Frames(200);   // past the save check's first step, which clears unsaved cushions
        var dog = FaintedDog();
        PickUp(dog);
        host.Type("buy dog cushion");
        host.Type("confirm");
        // The cushion is bought while the pet is carried; putting the pet down at (0, -1) counts
        // as resting.
        PutDownAt(dog, 0f, -1f);
        Assert.True(dog.Resting);
        Assert.True(Until(() => !dog.Fainted));
        Assert.Equal(PetCommand.Stay, dog.Command);
        // The pet comes round on Stay with 9 to 12 HP, then keeps resting until its HP reaches
        // MaxHp.
        Assert.InRange(dog.Hp, 9, 12);
        Assert.True(Until(() => dog.Hp == dog.MaxHp));
        Assert.True(dog.Resting);
    }

    /// <summary>A dog follows its owner in through the main entrance.</summary>
    Pet DogInside()
    {
        host.Key("F9");
        var dog = PetWorld.Active.AllPetsList()[0];
        // The owner walks to (0, 14.5) and presses E there to go inside; the dog must follow
        // within Until's bound.
        host.Walk(0f, 14.5f);
        host.Key("E");
        Assert.True(host.Player.isInsideFactory);
        Assert.True(Until(() => dog.Inside));
        return dog;
    }

    [Fact]
    public void PetFollowsItsOwnerThroughTheEntranceAndOpensADoorOnTheWay()
    {
        var dog = DogInside();
        var door = Object.FindObjectOfType<DoorLock>();
        // The target is 4 units past the door on z, so the dog has to pass through the door.
        Vector3 beyond = door.transform.position + new Vector3(0f, 0f, 4f);
        host.Walk(beyond.x, beyond.z);
        Assert.True(Until(() => dog.Go.transform.position.z > door.transform.position.z + 1f));
        Assert.True(door.isDoorOpened);

        // Walking to (100, 100.5) and pressing E takes the player out again, and the dog must
        // follow.
        host.Walk(100f, 100.5f);
        host.Key("E");
        Assert.False(host.Player.isInsideFactory);
        Assert.True(Until(() => !dog.Inside));
    }

    [Fact]
    public void PetFollowingItsOwnerStaysBehindAClosedSteelDoor()
    {
        var dog = DogInside();
        var door = Object.FindObjectOfType<TerminalAccessibleObject>();
        host.Walk(door.transform.position.x + 4f, door.transform.position.z);
        host.Frames(1000);
        // After 1000 frames the dog is still on the lower x side of the steel door.
        Assert.True(dog.Go.transform.position.x < door.transform.position.x);

        // The player leaves again so later tests do not start inside.
        host.Walk(100f, 100.5f);
        host.Key("E");
    }

    [Fact]
    public void TestKeysWorkOnlyWhenEnabledAndLevelAndAnimationKeysStepThrough()
    {
        // With TestKeys off, F9 adds no pet.
        CozyPetPlugin.TestKeys.Value = false;
        host.Key("F9");
        Assert.Empty(PetWorld.Active.AllPetsList());

        CozyPetPlugin.TestKeys.Value = true;
        host.Key("F9");
        var dog = Assert.Single(PetWorld.Active.AllPetsList());
        Assert.Equal(PetSpecies.Dog, dog.Species);
        host.Key("F7");
        // One F7 takes a new dog to level 2, with 35 MaxHp and 100 XP.
        Assert.Equal((2, 35, 100), (dog.Level, dog.MaxHp, dog.Xp));
        // The ninth of these presses passes level 10 and wraps to level 1, back at 30 MaxHp and 0
        // XP.
        for (int i = 0; i < 9; i++) host.Key("F7");
        Assert.Equal((1, 30, 0), (dog.Level, dog.MaxHp, dog.Xp));
        host.Key("F8");
        Assert.Equal("Walk", dog.ForcedClip);
        host.Key("F10");
        Assert.Equal(2, PetWorld.Active.AllPetsList().Count);
        host.Key("F11");
        Assert.Empty(PetWorld.Active.AllPetsList());
    }

    [Fact]
    public void SelfTestRunsOnLandingWhenConfiguredAndLogsItsResults()
    {
        var log = new System.IO.StringWriter();
        var console = BepInEx.Logging.ManualLogSource.Output;
        // The BepInEx log output goes to a writer so the results can be read; the original output
        // is put back in finally.
        BepInEx.Logging.ManualLogSource.Output = log;
        try
        {
            host.Key("F9");
            host.Key("F10");
            CozyPetPlugin.SelfTest.Value = true;
            // Two frames in ship phase followed by StartGame make a landing that runs the self
            // test; the loop waits up to 10000 frames for its last line.
            host.Round.inShipPhase = true;
            host.Frames(2);
            host.Round.StartGame();
            for (int i = 0; i < 10000 && !log.ToString().Contains("self test done"); i++) host.Frames(1);
        }
        finally
        {
            CozyPetPlugin.SelfTest.Value = false;
            BepInEx.Logging.ManualLogSource.Output = console;
        }
        Assert.Contains("[CozyPet][TEST] PASS carry a fainted pet", log.ToString());
        Assert.Matches(@"self test done: pass=\d+ fail=0", log.ToString());
    }

    [Fact]
    public void PoseEditorReadsTheCarryPoseFileAndItsSliderBendsTheArmAndIsSavedWhileCarrying()
    {
        string file = System.IO.Path.Combine(fixture.ConfigFolder, "CozyPet_CarryPose.json");
        CozyPetPlugin.PoseEditorEnabled.Value = true;
        try
        {
            // The file sets only the dog's RightRaise; after Load the cat keeps its third-person
            // default.
            System.IO.File.WriteAllText(file, "{\"Dog\": {\"RightRaise\": 12.0}}");
            CarryPoses.Load();
            Assert.Equal(12f, CarryPoses.For(PetSpecies.Dog).RightRaise);
            Assert.Equal(CarryPose.DefaultFor(PetSpecies.Cat, false).RightRaise, CarryPoses.For(PetSpecies.Cat).RightRaise);

            host.Key("F9");
            var dog = PetWorld.Active.AllPetsList()[0];
            host.Key("F5");
            // The test queues a click on the button with this label, which faints the nearest pet
            // and puts it in the player's arms.
            GUI.ClickNext.Add("Test: faint my nearest pet and pick it up");
            host.Frames(2);
            Assert.True(dog.Fainted);
            Assert.Equal(host.Player.actualClientId, dog.CarriedBy);
            // The Height slider set to 30 becomes the dog's LeftRaise, as the saved file later
            // shows.
            host.Run("slide Height 30");
            var arm = host.Player.thisPlayerModel.rootBone.Find("upperarm.l");
            arm.rotation = Quaternion.identity;   // the bend adds to the frame's pose (no animator sets one here)
            host.Frames(1);
            // Raised 30 degrees about the player's right, with the left arm's default -10 spread mirrored.
            var raised = Quaternion.AngleAxis(-30f, host.Player.transform.right) * Quaternion.AngleAxis(10f, host.Player.transform.up);
            Assert.InRange(Quaternion.Angle(raised, arm.rotation), 0f, 0.1f);
            // Deleting the file first proves that Save writes it anew: RightRaise 12 and LeftRaise
            // 30 are kept, and the first-person DogFp defaults are added.
            System.IO.File.Delete(file);
            GUI.ClickNext.Add("Save");
            host.Frames(2);
            var saved = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(file));
            Assert.Equal(12f, (float)saved["Dog"]["RightRaise"]);
            Assert.Equal(30f, (float)saved["Dog"]["LeftRaise"]);
            Assert.Equal(CarryPose.DefaultFor(PetSpecies.Dog, true).RightRaise, (float)saved["DogFp"]["RightRaise"]);
            GUI.ClickNext.Add("Close");
            host.Frames(2);
        }
        finally
        {
            CozyPetPlugin.PoseEditorEnabled.Value = false;
            System.IO.File.Delete(file);
            // The dog's third-person pose is reset so that 12 and 30 do not carry into later
            // tests.
            CarryPoses.Reset(PetSpecies.Dog, false);
        }
    }

    [Fact]
    public void FaintedPetLeftOnTheMoonAtTakeoffIsLost()
    {
        var dog = FaintedDog();
        PickUp(dog);
        // The pet is left at (20, 0) while the owner returns to the origin before takeoff; 300
        // frames later the roster is empty.
        PutDownAt(dog, 20f, 0f);
        host.Walk(0f, 0f);
        host.Round.ShipLeave();
        host.Frames(300);
        Assert.Empty(PetWorld.Active.AllPetsList());
    }
}
