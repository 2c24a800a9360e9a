// Stand-in for LethalLib (not served by any registry here).
namespace LethalLib.Modules
{
    public static class Items { }
    public static class NetworkPrefabs { }
    public static class Unlockables { }
}
