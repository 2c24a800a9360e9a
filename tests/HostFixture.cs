using System.IO;
using CozyPet;
using CozyPet.Example;
using UnityEngine;
using Xunit;

/// <summary>One host per test run: the plug-in's statics and Harmony patches live once per process.</summary>
public sealed class HostFixture
{
    public readonly Host Host;
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "CozyPetTests", "config");

    public HostFixture()
    {
        if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        Host = Host.Start(ConfigFolder);
    }

    /// <summary>
    /// The ship lands with the test keys on, the player at the origin, the host's pets removed and
    /// nothing left lying about or in the player's hands from earlier tests.
    /// </summary>
    public void Land()
    {
        CozyPetPlugin.TestKeys.Value = true;
        Host.Player.transform.position = Vector3.zero;
        Host.Round.StartGame();
        Host.Key("F11");
        Host.Player.currentlyHeldObjectServer = null;
        System.Array.Clear(Host.Player.ItemSlots, 0, Host.Player.ItemSlots.Length);
        foreach (var loose in Object.FindObjectsOfType<PetSupplyItem>()) Object.Destroy(loose.gameObject);
        foreach (var monster in Object.FindObjectsOfType<EnemyAI>()) Object.Destroy(monster.gameObject);
        foreach (var cushion in Object.FindObjectsOfType<PetCushionFurniture>()) Object.Destroy(cushion.gameObject);
        Host.Frames(40);
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
