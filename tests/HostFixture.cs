using System.IO;
using CozyPet.Example;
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
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
