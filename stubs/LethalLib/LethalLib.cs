// Stand-in for LethalLib (no registry serves it): the modules keep what a plug-in registers (items,
// shop items with their price and info page, network prefabs, unlockables) so the host stand-in's
// terminal and round can list and spawn them. When a terminal wakes, each shop item and unlockable
// gets its buy keyword, its confirm page and purchase page, and its info page.
using System.Collections.Generic;
using HarmonyLib;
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
            TerminalHook.Install();
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> prefabs = new List<GameObject>();

        /// <summary>A new, inactive game object with a NetworkObject, kept as a network prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<NetworkObject>().PrefabName = name;
            NetworkObject.Prefabs[name] = prefab;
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
            TerminalHook.Install();
        }
    }

    /// <summary>Adds the registered shop items and unlockables to each terminal as it wakes.</summary>
    internal static class TerminalHook
    {
        static Harmony harmony;

        internal static void Install()
        {
            if (harmony != null) return;
            harmony = new Harmony("evaisa.lethallib");
            harmony.Patch(AccessTools.Method(typeof(Terminal), "Awake"), postfix: new HarmonyMethod(typeof(TerminalHook), nameof(AfterAwake)));
        }

        static void AfterAwake(Terminal __instance)
        {
            var keywords = new List<TerminalKeyword>(__instance.terminalNodes.allKeywords);
            TerminalKeyword buy = keywords.Find(k => k.word == "buy"), info = keywords.Find(k => k.word == "info");
            TerminalKeyword confirm = keywords.Find(k => k.word == "confirm"), deny = keywords.Find(k => k.word == "deny");
            var items = new List<Item>(__instance.buyableItemsList);
            foreach (var s in Items.shopItems)
            {
                if (items.Contains(s.item)) continue;
                if (s.price >= 0) s.item.creditsWorth = s.price;
                items.Add(s.item);
                AddPages(keywords, buy, info, confirm, deny, s.item.itemName, s.itemInfo, s.item.creditsWorth, items.Count - 1, -1, ref s.buyNode1, ref s.buyNode2);
            }
            __instance.buyableItemsList = items.ToArray();
            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            // Unlike LethalLib, which gives store pages only to ShipUpgrade and Decor unlockables,
            // this stub never reads storeType. Every registered unlockable, StoreType.None
            // included, gets a buy keyword and pages here.
            foreach (var u in Unlockables.registeredUnlockables)
            {
                if (unlockables.Contains(u.unlockable)) continue;
                unlockables.Add(u.unlockable);
                TerminalNode buyNode1 = null, buyNode2 = null;
                AddPages(keywords, buy, info, confirm, deny, u.unlockable.unlockableName, u.itemInfo, u.price, -1, unlockables.Count - 1, ref buyNode1, ref buyNode2);
            }
            __instance.terminalNodes.allKeywords = keywords.ToArray();
        }

        static void AddPages(List<TerminalKeyword> keywords, TerminalKeyword buy, TerminalKeyword info, TerminalKeyword confirm, TerminalKeyword deny,
            string name, TerminalNode itemInfo, int price, int itemIndex, int unlockableId, ref TerminalNode buyNode1, ref TerminalNode buyNode2)
        {
            string id = name.Replace(" ", "");
            var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
            noun.name = id;
            noun.word = name.ToLowerInvariant();
            noun.defaultVerb = buy;
            keywords.Add(noun);
            if (buyNode2 == null)
                buyNode2 = Page(id + "BuyNode2", "Ordered [variableAmount] " + name + ". Your new balance is [playerCredits].");
            if (buyNode1 == null)
                buyNode1 = Page(id + "BuyNode1", "You have requested to order " + name + ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.");
            foreach (var node in new[] { buyNode1, buyNode2 })
            {
                node.buyItemIndex = itemIndex;
                node.shipUnlockableID = unlockableId;
                node.itemCost = price;
            }
            buyNode1.isConfirmationNode = true;
            buyNode1.terminalOptions = new[] { new CompatibleNoun(confirm, buyNode2), new CompatibleNoun(deny, Page("Cancelled", "Cancelled order.")) };
            buy.compatibleNouns = Append(buy.compatibleNouns, new CompatibleNoun(noun, buyNode1));
            if (itemInfo != null) info.compatibleNouns = Append(info.compatibleNouns, new CompatibleNoun(noun, itemInfo));
        }

        static TerminalNode Page(string name, string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.displayText = text + "\n\n";
            node.clearPreviousText = true;
            return node;
        }

        static CompatibleNoun[] Append(CompatibleNoun[] nouns, CompatibleNoun added)
        {
            var list = new List<CompatibleNoun>(nouns ?? new CompatibleNoun[0]) { added };
            return list.ToArray();
        }
    }
}
