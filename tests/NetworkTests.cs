/*
 * Checks play with a client joined to the shared host: client lines run through the host, and the
 * assertions look at both the host's pets and what the client printed. Each test joins and then
 * quits in a finally, so a failure leaves no client behind for later tests.
 */
using System;
using System.IO;
using CozyPet;
using CozyPet.Example;
using Xunit;

[Collection("host")]
public class NetworkTests
{
    readonly Host host;

    public NetworkTests(HostFixture fixture)
    {
        host = fixture.Host;
        host.Type("deny");
        fixture.Land();
    }

    // Runs a line on the client; returns what the client printed and logged.
    string Client(string line)
    {
        // Console output goes to a writer during the run and is restored in finally, so a line
        // that throws still gives the console back.
        var console = Console.Out;
        var seen = new StringWriter();
        Console.SetOut(seen);
        try { host.Run("client " + line); }
        finally { Console.SetOut(console); }
        return seen.ToString();
    }

    [Fact]
    public void AClientsRequestsAreHandledByTheHostAndTheHostsStateReachesTheClient()
    {
        host.Run("join");
        try
        {
            Client("buy dog carrier");
            Client("confirm");
            Client("land");
            Client("key E");
            Client("click");
            Assert.Contains("A dog joined you!", Client("tick 5"));
            var dog = Assert.Single(PetWorld.Active.AllPetsList());
            // The pet belongs to the client that bought and opened it, and that client's id is 1.
            Assert.Equal(1UL, dog.Owner);
            Assert.Contains($"#{dog.Id} Doggy Dog Lv.1 HP 30/30", Client("pets"));

            Client("key T");
            Client("key 2");
            Client("tick 5");
            Assert.Equal(PetCommand.Stay, dog.Command);
            // The command picked on the client reaches the host's pet, and the host's new state
            // shows in the client's listing.
            Assert.Contains("command=Stay owner=1", Client("pets"));

            // Deleting needs a confirm; five ticks later the host's roster is empty and the client
            // lists no pet.
            Client("delete pet 1");
            Client("confirm");
            Client("tick 5");
            Assert.Empty(PetWorld.Active.AllPetsList());
            Assert.DoesNotContain("[pet]", Client("pets"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void ACushionBoughtOnTheHostIsSyncedToTheClientsCopy()
    {
        host.Round.ResetShip();   // a cushion bought in an earlier test is taken away
        host.Frames(200);   // past the save check's first step, which clears unsaved cushions
        host.Run("join");
        try
        {
            host.Type("buy dog cushion");
            host.Type("confirm");
            Assert.Contains("Cushion sync: DogCushion matches the host.", Client("tick 100"));
        }
        finally { host.Quit(); }
    }
}
