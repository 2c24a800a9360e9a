// Stand-in for LethalLib (no registry serves it): the modules keep what a plug-in registers (items,
// shop items with their price and info page, network prefabs, unlockables) so the host stand-in's
// terminal and round can list and spawn them.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1, buyNode2, itemInfo;
            public int price;
        }

        public static readonly List<Item> plainItems = new List<Item>();
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterItem(Item item)
        {
            plainItems.Add(item);
        }

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> prefabs = new List<GameObject>();

        /// <summary>A new, inactive game object with a NetworkObject, kept as a network prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<NetworkObject>();
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            prefabs.Add(prefab);
            return prefab;
        }
    }

    public static class Unlockables
    {
        public enum StoreType { None, ShipUpgrade, Decor }

        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public StoreType storeType;
            public TerminalNode itemInfo;
            public int price;
        }

        public static readonly List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None, TerminalNode itemInfo = null, int price = -1)
        {
            registeredUnlockables.Add(new RegisteredUnlockable { unlockable = unlockable, storeType = storeType, itemInfo = itemInfo, price = price });
        }
    }
}
