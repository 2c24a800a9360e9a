/*
 * Loads the pet mod: binds its settings, registers shop items and cushion furniture, and installs
 * Harmony hooks that tick the pet world each frame, follow the game's save, reset, purchase and
 * file-delete events, and hold back scroll, item use and emotes while pet windows are open. Most
 * of the class works on the in-game terminal. Before the stock parser reads a typed line, it tries
 * a pet deletion dialogue, then a direct store purchase built from loose wording, and otherwise
 * joins spaced shop words so the stock parser can match them. AfterTerminalStart renames the store
 * keywords to joined forms and adds Korean aliases. Store pages get cushion lines and item names
 * in the viewer's language.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CozyPet
{
    /// <summary>
    /// LethalLib is a hard dependency, so BepInEx loads it before this plugin; Awake registers shop
    /// items and cushions right after binding the settings.
    /// </summary>
    [BepInPlugin(Guid, "CozyPet", Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class CozyPetPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnApplicationQuit removes only the patches made here.
        /// </summary>
        public const string Guid = "raldabex.CozyPet";
        public const string Version = "0.8.1";

        /// <summary>
        /// Set in Awake; the static hooks below run without an instance of their own.
        /// </summary>
        internal static CozyPetPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Folder that holds the models, found by ResolveAssetFolder; it falls back to the plugin
        /// DLL's folder.
        /// </summary>
        internal static string Folder;

        /// <summary>
        /// Bound to plugins.cfg and read on every IsKorean call, so a change takes effect on the
        /// next text that is built.
        /// </summary>
        internal static ConfigEntry<string> Language;

        // Automatic language: Korean system language, or any plugin whose id mentions LCKR.
        private static bool? autoKorean;
        /// <summary>
        /// An English or Korean setting wins, matched case-insensitively; any other value, or a
        /// setting that is not yet bound, falls back to AutoKorean.
        /// </summary>
        internal static bool IsKorean
        {
            get
            {
                var l = Language == null ? "Auto" : Language.Value;
                if (string.Equals(l, "English", StringComparison.OrdinalIgnoreCase)) return false;
                if (string.Equals(l, "Korean", StringComparison.OrdinalIgnoreCase)) return true;
                return AutoKorean;
            }
        }

        private static bool AutoKorean
        {
            get
            {
                // A cached value exists only once a check has run after the first 30 seconds;
                // earlier calls recompute every time.
                if (autoKorean.HasValue) return autoKorean.Value;
                bool k = Application.systemLanguage == SystemLanguage.Korean;
                // A failure while reading the plugin list is ignored, and the system-language
                // result stands.
                try
                {
                    foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Keys)
                        if (plugin != null && plugin.IndexOf("LCKR", StringComparison.OrdinalIgnoreCase) >= 0)
                            k = true;
                }
                catch { }
                // cache once the game's language options have loaded
                if (Time.realtimeSinceStartup > 30f) autoKorean = k;
                // Example: a check at 12 s with a Korean system language returns true but caches
                // nothing; the first check after 31 s stores its result, and the plugin list is
                // not read again.
                return k;
            }
        }

        /// <summary>
        /// The choice is made on every call, so text built after a language change uses the new
        /// language.
        /// </summary>
        internal static string T(string ko, string en) { return IsKorean ? ko : en; }

        // config
        internal static readonly ConfigEntry<string>[] MenuKeys = new ConfigEntry<string>[5];
        internal static ConfigEntry<string> CommandKey, SpawnDogKey, SpawnCatKey, RemoveKey, PreviewKey, LevelKey;
        internal static ConfigEntry<int> TestLevel;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<float> HudScale;
        internal static ConfigEntry<float> SearchRadius;
        internal static ConfigEntry<bool> TestKeys, SelfTest, SelfTestKeyEnabled;
        internal static ConfigEntry<string> SelfTestKey;
        internal static ConfigEntry<string> PoseEditorKey;
        internal static ConfigEntry<bool> PoseEditorEnabled;
        internal static ConfigEntry<int> MaxPets;
        internal static ConfigEntry<int> FoodPrice, CarrierPrice, CushionPrice;
        internal static ConfigEntry<float> DogScale, CatScale, WalkSpeed, RunSpeed, FollowDistance, TeleportDistance;

        private Harmony harmony;
        /// <summary>
        /// Terminal whose keyword list AfterTerminalStart last adjusted; any other terminal
        /// instance triggers the adjustment again.
        /// </summary>
        private static Terminal wordsDoneFor;
        /// <summary>
        /// Per store item: the hyphenated name, used only in the warning when the keyword is
        /// missing; the joined word that the stock keyword is renamed to; and the Korean alias
        /// added as an extra keyword.
        /// </summary>
        private static readonly string[][] ShopWords = new string[][]
        {
            new[] { "dog-food", "dogfood", "강아지사료" },
            new[] { "cat-food", "catfood", "고양이사료" },
            new[] { "dog-carrier", "dogcarrier", "강아지이동장" },
            new[] { "cat-carrier", "catcarrier", "고양이이동장" },
            new[] { "dog-cushion", "dogcushion", "강아지쿠션" },
            new[] { "cat-cushion", "catcushion", "고양이쿠션" },
        };
        // Terminal page names (English + Korean) so both can be normalised to the user's language.
        private static readonly string[,] ShopNames = new string[,]
        {
            { "Dog Food", "강아지 사료" },
            { "Cat Food", "고양이 사료" },
            { "Dog Carrier", "강아지 이동장" },
            { "Cat Carrier", "고양이 이동장" },
            { "Dog Cushion", "강아지 쿠션" },
            { "Cat Cushion", "고양이 쿠션" },
        };
        /// <summary>
        /// One-shot log flags. cushionListLogged is shared by the cushion-added message and both
        /// store warnings, so only the first of those messages gets logged.
        /// </summary>
        private static bool cushionListLogged, storeSeenLogged;
        /// <summary>
        /// Pairs of a spaced or hyphenated form and its joined replacement, applied in this order
        /// to the typed line by JoinShopWords.
        /// </summary>
        private static readonly string[][] Joins = new string[][]
        {
            new[] { "dog carrier", "dogcarrier" }, new[] { "cat carrier", "catcarrier" },
            new[] { "dog food", "dogfood" }, new[] { "cat food", "catfood" },
            new[] { "dog-carrier", "dogcarrier" }, new[] { "cat-carrier", "catcarrier" },
            new[] { "dog-food", "dogfood" }, new[] { "cat-food", "catfood" },
            new[] { "강아지 이동장", "강아지이동장" }, new[] { "고양이 이동장", "고양이이동장" },
            new[] { "강아지 사료", "강아지사료" }, new[] { "고양이 사료", "고양이사료" },
            new[] { "dog cushion", "dogcushion" }, new[] { "cat cushion", "catcushion" },
            new[] { "강아지 쿠션", "강아지쿠션" }, new[] { "고양이 쿠션", "고양이쿠션" },
        };

        // typed aliases of each store target (the first entry is the target key)
        private static readonly string[][] Targets = new string[][]
        {
            new[] { "dogcarrier", "dogcarrier", "강아지이동장", "이동장강아지", "강아지케이지" },
            new[] { "catcarrier", "catcarrier", "고양이이동장", "이동장고양이", "고양이케이지" },
            new[] { "dogfood", "dogfood", "강아지사료", "사료강아지", "강아지밥" },
            new[] { "catfood", "catfood", "고양이사료", "사료고양이", "고양이밥" },
            new[] { "dogcushion", "dogcushion", "강아지쿠션", "쿠션강아지", "강아지방석", "강아지침대" },
            new[] { "catcushion", "catcushion", "고양이쿠션", "쿠션고양이", "고양이방석", "고양이침대" },
        };

        /// <summary>
        /// Runs once at plugin load. Settings are bound before the shop items and furniture are
        /// registered and before any hook can fire. Registration happens before any save, lobby or
        /// terminal exists, then the hooks are installed, and the pet world is created last.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Folder = ResolveAssetFolder(Path.GetDirectoryName(Info.Location));

            // Settings bound to this unsaved temporary file keep their defaults and stay out of plugins.cfg.
            var quiet = new ConfigFile(Path.Combine(Path.GetTempPath(), "CozyPet_internal.cfg"), false)
            { SaveOnConfigSet = false };
            // Only Language and the command and menu keys go to the real plugins.cfg; every other
            // setting is bound to the quiet file.
            Language = Config.Bind("General", "Language", "Auto", new ConfigDescription(
                "Language / 언어: Korean = 한국어, English = 영어, Auto = follows the game (Korean with LCKR). Changes apply right away.",
                new AcceptableValueList<string>("Auto", "Korean", "English")));
            MaxPets = quiet.Bind("General", "MaxPetsPerShip", 2, "Maximum number of pets on the ship.");
            CommandKey = Config.Bind("Keys", "CommandKey", "T", "Opens / closes the pet command menu.");
            string[] menuDefaults = { "1", "2", "3", "4", "5" };
            string[] menuLabels = { "Follow me", "Stay", "Fetch items to me", "Collect items here (where you look)", "Name your pets" };
            // MenuKey1 to MenuKey5 fill MenuKeys[0] to MenuKeys[4], with the digits 1 to 5 as
            // defaults.
            for (int i = 0; i < 5; i++)
                MenuKeys[i] = Config.Bind("Keys", "MenuKey" + (i + 1), menuDefaults[i],
                    "While the menu is open: " + menuLabels[i] + ". Emotes are blocked while the menu is open.");
            SearchRadius = quiet.Bind("Fetch", "SearchRange", 80f, "How far (m) a pet looks for scrap.");
            TestLevel = quiet.Bind("Testing", "PetLevel", 1, "Pet level for testing until the XP system exists (1-10). 1-2: light one-handed items, 3-4: all one-handed, 5+: two-handed too, 10: faster and most valuable first.");
            TestKeys = quiet.Bind("Testing", "EnableTestKeys", false, "Test keys: spawn dog / spawn cat / remove my pets / preview animations.");
            PoseEditorEnabled = quiet.Bind("Testing", "EnablePoseEditor", false, "Development only: [F5] carry pose / carrier hold window. The tuned values are built in.");
            PoseEditorKey = quiet.Bind("Keys", "CarryPoseEditorKey", "F5", "Opens the carry pose window while carrying a fainted pet: left / right arm height, spread, elbow and the pet's position, on top of the vanilla V-type engine pose. Saved to config/CozyPet_CarryPose.json.");
            SelfTestKey = quiet.Bind("Testing", "SelfTestKey", "F6", "Host: run the automatic self test again right now (no restart needed). Results go to the log.");
            SelfTestKeyEnabled = quiet.Bind("Testing", "EnableSelfTestKey", false, "Development only: let the SelfTestKey (F6) run the self test. The test FAINTS, carries and wakes your pets, so leave this off for normal play.");
            SelfTest = quiet.Bind("Testing", "AutoSelfTestOnLanding", false, "Host only, development: after every landing, run automatic checks that FAINT, carry, lay down and wake your pets. Leave off for normal play ([F6] still runs it on demand).");
            SpawnDogKey = quiet.Bind("Testing", "SpawnDogKey", "F9", "Spawn a dog next to you (test).");
            SpawnCatKey = quiet.Bind("Testing", "SpawnCatKey", "F10", "Spawn a cat next to you (test).");
            RemoveKey = quiet.Bind("Testing", "RemoveMyPetsKey", "F11", "Remove your own pets (test).");
            PreviewKey = quiet.Bind("Testing", "PreviewAnimationKey", "F8", "Play the next animation on your pets (test, 28 clips).");
            LevelKey = quiet.Bind("Testing", "LevelUpKey", "F7", "Raise your pets' level by 1 (10 -> back to 1). Test only, until the XP system exists.");
            ShowHud = quiet.Bind("HUD", "ShowPetCards", true, "Show your pets' status cards in the top-right corner.");
            HudScale = quiet.Bind("HUD", "CardScale", 1.0f, "Size of the pet status cards. 1.0 = compact default, 1.5 = bigger (0.5 - 2.5).");
            DogScale = quiet.Bind("Visual", "DogScale", 1.0f, "Dog model size multiplier.");
            CatScale = quiet.Bind("Visual", "CatScale", 1.0f, "Cat model size multiplier.");
            WalkSpeed = quiet.Bind("Movement", "WalkSpeed", 3.2f, "Pet walking speed (m/s).");
            RunSpeed = quiet.Bind("Movement", "RunSpeed", 8.5f, "Pet running speed (m/s) when far from the owner.");
            FollowDistance = quiet.Bind("Movement", "FollowDistance", 2.2f, "Pet stops this close to the owner.");
            TeleportDistance = quiet.Bind("Movement", "TeleportDistance", 30f, "Not used since 0.4.2 (pets walk back and use the doors; they only teleport when really stuck).");
            FoodPrice = quiet.Bind("Shop", "FoodPrice", 15, "Terminal price of a bag of dog / cat food.");
            CarrierPrice = quiet.Bind("Shop", "CarrierPrice", 120, "Terminal price of a dog / cat carrier (opening it gives you a pet).");
            CushionPrice = quiet.Bind("Shop", "CushionPrice", 60, "Terminal price of a dog / cat cushion (the pet sleeps there after work; next day whoever wakes it up takes it along).");

            // Drop entries from plugins.cfg that no longer belong to a bound setting.
            try
            {
                // The property is fetched by reflection with both public and non-public flags. If
                // it is missing or its list is empty, plugins.cfg is not rewritten.
                var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (orphans != null && orphans.GetValue(Config) is System.Collections.IDictionary od && od.Count > 0)
                {
                    // Clearing and saving leaves plugins.cfg with only the entries bound above.
                    // For example, an entry for a setting that is now bound only to the quiet file
                    // disappears.
                    od.Clear();
                    Config.Save();
                }
            }
            catch (Exception ex) { Logger.LogWarning("[CozyPet] Config cleanup: " + ex.Message); }

            // Before the save / lobby / terminal are loaded.
            try { PetItems.Register(); }
            catch (Exception ex) { Logger.LogError("[CozyPet] Shop items could not be registered (is LethalLib installed?): " + ex); }

            // Loads before the save, so the cushions show up in the shop list and in every save file.
            try { PetFurniture.Register(); }
            catch (Exception ex) { Logger.LogError("[CozyPet] Cushion furniture could not be registered: " + ex); }

            // This check only warns; loading goes on without the model files.
            foreach (var name in new[] { "CozyPet_Dog.glb", "CozyPet_Cat.glb" })
                if (!File.Exists(Path.Combine(Folder, name)))
                    Logger.LogError("[CozyPet] Missing asset " + name + " (searched " + Folder + ")");

            // Every hook below is optional: a missing game method is skipped or logged, and the
            // rest of the mod keeps working.
            harmony = new Harmony(Guid);
            // The same postfix is added to three different Update methods, so the pet world is
            // ensured and ticked from any of these objects that is updating.
            TryPatch(typeof(StartOfRound), "Update");
            TryPatch(typeof(GameNetworkManager), "Update");
            TryPatch(typeof(QuickMenuManager), "Update");
            // Scroll and item use are held back while the pet menu or a pet window is open.
            foreach (var inputAction in new[] { "ScrollMouse_performed", "ActivateItem_performed", "ActivateItem_canceled" })
            try
            {
                // The try is the loop body, so each input handler is patched, or fails, on its
                // own. A false return from BlockWhileMenu skips the game's handler.
                var em = AccessTools.Method(typeof(PlayerControllerB), inputAction);
                if (em != null)
                    harmony.Patch(em, prefix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(nameof(BlockWhileMenu), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { Logger.LogWarning("[CozyPet] Input hook " + inputAction + " unavailable: " + ex.Message); }
            try
            {
                // BlockEmote runs as a prefix, and its false return cancels the emote.
                var perform = AccessTools.Method(typeof(PlayerControllerB), "PerformEmote");
                if (perform != null)
                    harmony.Patch(perform, prefix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(nameof(BlockEmote), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { Logger.LogWarning("[CozyPet] Emote hook unavailable: " + ex.Message); }
            // After each player controller updates, its postfix hands that player to the pet
            // world.
            TryPatchNamed(typeof(PlayerControllerB), "Update", "AfterPlayerUpdate");
            try
            {
                // The prefix is a private static method of PetItems, found by name. A missing
                // LateUpdate only logs a warning.
                var lu = AccessTools.Method(typeof(GrabbableObject), "LateUpdate");
                if (lu != null)
                    harmony.Patch(lu, prefix: new HarmonyMethod(typeof(PetItems).GetMethod("BeforeItemLateUpdate", BindingFlags.NonPublic | BindingFlags.Static)));
                else
                    Logger.LogWarning("[CozyPet] GrabbableObject.LateUpdate not found (carrier hold uses one value).");
            }
            catch (Exception ex) { Logger.LogWarning("[CozyPet] Carrier hold hook failed: " + ex.Message); }
            // Save, ship reset and purchase events are passed on to the pet world. Both purchase
            // RPCs share one handler that only records the time.
            TryPatchNamed(typeof(GameNetworkManager), "SaveGame", "AfterSaveGame");
            TryPatchNamed(typeof(StartOfRound), "ResetShip", "AfterResetShip");
            TryPatchNamed(typeof(StartOfRound), "BuyShipUnlockableServerRpc", "AfterBuyUnlockable");
            TryPatchNamed(typeof(Terminal), "BuyItemsServerRpc", "AfterBuyUnlockable");
            TryPatchNamed(typeof(Terminal), "Start", "AfterTerminalStart");   // also redone for a new terminal on parse
            // pet commands and direct store purchases typed into the terminal
            try
            {
                // ParsePlayerSentence gets a prefix that can answer a line itself, and
                // TextPostProcess and LoadNewNode get postfixes that rewrite the store text. All
                // three sit in one try, so an exception stops any later ones in this block from
                // being patched.
                var parse = AccessTools.Method(typeof(Terminal), "ParsePlayerSentence");
                if (parse != null)
                    harmony.Patch(parse, prefix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(nameof(BeforeParseSentence), BindingFlags.NonPublic | BindingFlags.Static)));
                var postproc = AccessTools.Method(typeof(Terminal), "TextPostProcess");
                if (postproc != null)
                    harmony.Patch(postproc, postfix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(nameof(AfterTextPostProcess), BindingFlags.NonPublic | BindingFlags.Static)));
                else
                    Logger.LogWarning("[CozyPet] Terminal.TextPostProcess not found (cushions not listed in the store).");
                var loadNode = AccessTools.Method(typeof(Terminal), "LoadNewNode");
                if (loadNode != null)
                    harmony.Patch(loadNode, postfix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(nameof(AfterLoadNewNode), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { Log.LogWarning("[CozyPet] Terminal parse hook failed: " + ex.Message); }
            // Deleting a save file removes our companion save too, so that file position does not
            // come back to life with the old pets.
            TryPatchNamed(AccessTools.TypeByName("DeleteFileButton"), "DeleteFile", "AfterDeleteFile");
            // Creates the pet world if needed; FramePostfix repeats this on every hooked update.
            PetWorld.Ensure();
            Logger.LogInfo("[CozyPet] " + Version + " loaded. Assets: " + Folder);
        }

        /// <summary>
        /// Adds FramePostfix after the named method. A missing method is skipped without a log,
        /// unlike in TryPatchNamed.
        /// </summary>
        private void TryPatch(Type type, string method)
        {
            try
            {
                var m = AccessTools.Method(type, method);
                if (m == null) return;
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(nameof(FramePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { Logger.LogWarning("[CozyPet] Optional hook " + type.Name + "." + method + " unavailable: " + ex.Message); }
        }

        /// <summary>
        /// Attaches the handler named by the string, looked up among this class's non-public static
        /// methods. A null type, such as DeleteFileButton not being found by name, leads to the
        /// 'not found' warning instead of an exception.
        /// </summary>
        private void TryPatchNamed(Type type, string method, string handler)
        {
            try
            {
                var m = type == null ? null : AccessTools.Method(type, method);
                if (m == null)
                {
                    Logger.LogWarning("[CozyPet] " + (type != null ? type.Name : "?") + "." + method + " not found (save hook skipped).");
                    return;
                }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(CozyPetPlugin).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { Logger.LogWarning("[CozyPet] Hook " + (type != null ? type.Name : "?") + "." + method + " failed: " + ex.Message); }
        }

        // the store text after post-processing; LoadNewNode covers the screen text as well
        private static void AfterTextPostProcess(ref string __result)
        {
            // A null result means nothing changed, so the game's text stays as it was produced.
            string fixedText = AddCushionLines(__result);
            if (fixedText != null) __result = fixedText;
        }

        /// <summary>
        /// After a node loads, the same store rewrite is applied to the text the screen input
        /// shows. The result goes to the terminal's currentText and to the input field. textAdded
        /// is then reset to 0, so the rewritten page is not counted as characters the player typed;
        /// the command readers take the typed line from the last textAdded characters.
        /// </summary>
        private static void AfterLoadNewNode(Terminal __instance)
        {
            try
            {
                object input = ScreenInput(__instance);
                string fixedText = AddCushionLines(GetInputText(input));
                if (fixedText == null) return;
                var currentText = AccessTools.Field(typeof(Terminal), "currentText");
                if (currentText != null) currentText.SetValue(__instance, fixedText);
                SetInputText(input, fixedText);
                if (currentText != null) currentText.SetValue(__instance, fixedText);
                var fTextAdded = AccessTools.Field(typeof(Terminal), "textAdded");
                if (fTextAdded != null) fTextAdded.SetValue(__instance, 0);
            }
            catch (Exception ex)
            {
                // Errors are logged once, using the flag shared with AddCushionLines.
                if (!cushionListLogged)
                {
                    cushionListLogged = true;
                    Log.LogWarning("[CozyPet] Store screen: " + ex.Message);
                }
            }
        }

        // Inserts the two cushion lines after the cat carrier line when the store page lacks them,
        // and swaps terms to the viewer's language either way.
        private static string AddCushionLines(string text)
        {
            try
            {
                // Null is the 'no change' answer for every caller.
                if (string.IsNullOrEmpty(text)) return null;
                bool korean = IsKorean;
                bool looksLikeStore = false;
                // Any of the six names, in either language, marks the text as a store page; this
                // includes a page about a single item. Other text returns null untouched.
                for (int i = 0; i < 6 && !looksLikeStore; i++)
                    looksLikeStore = text.IndexOf(ShopNames[i, 0], StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf(ShopNames[i, 1], StringComparison.Ordinal) >= 0;
                if (!looksLikeStore) return null;

                // Position of the cat carrier name; the cushion lines go at the end of that line.
                int carrier = text.IndexOf("Cat Carrier", StringComparison.OrdinalIgnoreCase);
                if (carrier < 0) carrier = text.IndexOf("고양이 이동장", StringComparison.Ordinal);

                if (!storeSeenLogged)
                {
                    storeSeenLogged = true;
                    Log.LogInfo("[CozyPet] Store page seen (" + text.Length + " chars).");
                }

                string fixedText = text;
                bool hasAny = fixedText.IndexOf("Dog Cushion", StringComparison.OrdinalIgnoreCase) >= 0
                    || fixedText.IndexOf("Cat Cushion", StringComparison.OrdinalIgnoreCase) >= 0
                    || fixedText.IndexOf("강아지 쿠션", StringComparison.Ordinal) >= 0
                    || fixedText.IndexOf("고양이 쿠션", StringComparison.Ordinal) >= 0;
                // Counts which of the food and carrier items (rows 0 to 3) appear. Requiring three
                // or more keeps cushion lines off a page that mentions only one or two of them.
                int supportLines = 0;
                for (int s = 0; s < 4; s++)
                    if (fixedText.IndexOf(ShopNames[s, 0], StringComparison.OrdinalIgnoreCase) >= 0
                        || fixedText.IndexOf(ShopNames[s, 1], StringComparison.Ordinal) >= 0) supportLines++;
                if (!hasAny && supportLines >= 3 && carrier >= 0)
                {
                    // items already owned are not listed again
                    var add = new System.Text.StringBuilder();
                    // Each cushion is listed only if the ship does not own it yet; if both are
                    // owned, nothing is inserted.
                    foreach (var k in new[] { SupplyKind.DogCushion, SupplyKind.CatCushion })
                    {
                        if (CushionOwned(PetFurniture.NameOf(k))) continue;
                        bool dg = k == SupplyKind.DogCushion;
                        // Written in English; the swap loop below turns it into Korean when
                        // needed. Example: a Korean viewer at price 60 gets '* Dog Cushion  //
                        // 가격: $60', which then becomes '* 강아지 쿠션  //  가격: $60'.
                        add.Append("\n* ").Append(dg ? "Dog Cushion" : "Cat Cushion")
                            .Append("  //  ").Append(T("가격", "Price")).Append(": $").Append(CushionPrice.Value);
                    }
                    if (add.Length > 0)
                    {
                        // Inserted before the newline that ends the carrier line, or at the very
                        // end if that line is the last.
                        int eol = fixedText.IndexOf('\n', carrier);
                        if (eol < 0) eol = fixedText.Length;
                        fixedText = fixedText.Insert(eol, add.ToString());
                        if (!cushionListLogged)
                        {
                            cushionListLogged = true;
                            Log.LogInfo("[CozyPet] Cushions added to the store list.");
                        }
                    }
                }

                // Runs on every store page, whether or not cushions were added: each name in the
                // other language is replaced with the viewer's, ignoring case.
                for (int i = 0; i < ShopNames.GetLength(0); i++)
                {
                    string from = korean ? ShopNames[i, 0] : ShopNames[i, 1];
                    string to = korean ? ShopNames[i, 1] : ShopNames[i, 0];
                    fixedText = ReplaceIgnoreCase(fixedText, from, to);
                }
                // Unchanged text yields null, so callers skip writing it back.
                return fixedText == text ? null : fixedText;
            }
            catch (Exception ex)
            {
                if (!cushionListLogged)
                {
                    cushionListLogged = true;
                    Log.LogWarning("[CozyPet] Store list: " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// The search resumes after the inserted text, so a replacement that contains the searched
        /// word cannot loop. Example: from 'Dog Food' to '강아지 사료' turns 'dog food, DOG FOOD' into
        /// '강아지 사료, 강아지 사료'.
        /// </summary>
        private static string ReplaceIgnoreCase(string s, string from, string to)
        {
            int at = s.IndexOf(from, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                s = s.Substring(0, at) + to + s.Substring(at + from.Length);
                at = s.IndexOf(from, at + to.Length, StringComparison.OrdinalIgnoreCase);
            }
            return s;
        }

        // whether the ship already owns this furniture
        private static bool CushionOwned(string name)
        {
            // The first unlockable with exactly this name decides. With no round object, no list
            // or no match, the cushion counts as not owned.
            var sr = StartOfRound.Instance;
            if (sr == null || sr.unlockablesList == null) return false;
            foreach (var unlockable in sr.unlockablesList.unlockables)
                if (unlockable != null && unlockable.unlockableName == name)
                    return unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked;
            return false;
        }

        // Reads the typed line before the stock parser: pet commands and direct store purchases
        // are answered here; anything else goes on to the stock parser, with shop words joined.
        private static bool BeforeParseSentence(Terminal __instance, ref TerminalNode __result)
        {
            // Harmony prefix: returning false skips the stock parser and shows __result, while
            // true lets the stock parser run.
            if (__instance == null) return true;
            // A terminal seen here for the first time gets its keyword changes before its line is
            // read.
            if (wordsDoneFor != __instance) AfterTerminalStart(__instance);
            try
            {
                // Pet deletion is tried first, then a direct purchase. Each has its own try, so an
                // exception in one still lets the next step and the stock parser run.
                var petNode = TerminalPetCommand(__instance);
                if (petNode != null)
                {
                    __result = petNode;
                    return false;
                }
            }
            catch (Exception ex) { Log.LogWarning("[CozyPet] Terminal pet command failed: " + ex.Message); }
            try
            {
                var shopNode = DirectShopNode(__instance);
                if (shopNode != null)
                {
                    __result = shopNode;
                    return false;
                }
            }
            catch (Exception ex) { Log.LogWarning("[CozyPet] Terminal direct buy failed: " + ex.Message); }
            // Only lines that neither step claimed reach this point; the join rewrites the screen
            // text that the stock parser is about to read.
            JoinShopWords(__instance);
            return true;
        }

        // the terminal's screen input field and its text
        private static object ScreenInput(Terminal t)
        {
            // Read by reflection; the result is null when the field is missing.
            var screen = AccessTools.Field(typeof(Terminal), "screenText");
            return screen != null ? screen.GetValue(t) : null;
        }

        private static string GetInputText(object input)
        {
            // The text property is looked up on the runtime type. A missing input or property
            // gives null, and callers treat that as an empty line.
            var prop = input != null ? input.GetType().GetProperty("text") : null;
            return prop != null ? prop.GetValue(input, null) as string : null;
        }

        private static void SetInputText(object input, string value)
        {
            var prop = input != null ? input.GetType().GetProperty("text") : null;
            if (prop != null) prop.SetValue(input, value, null);
        }

        // Deleting a pet from the terminal: a list, then a number or name, then a confirmation.
        private static bool choosing;
        /// <summary>
        /// Deadline, in unscaled time, shared by both dialogue steps; each step sets it 60 seconds
        /// ahead.
        /// </summary>
        private static float pendingUntil;
        /// <summary>
        /// Id of the pet awaiting confirmation, or -1. An id is kept rather than the pet itself, so
        /// the pet is looked up again when the deletion is confirmed.
        /// </summary>
        private static int pendingRelease = -1;

        /// <summary>
        /// Builds a new node that shows only this text and clears the previous screen; the parse
        /// prefix returns it as __result.
        /// </summary>
        private static TerminalNode TextNode(string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "\n" + text + "\n\n";
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            return node;
        }

        /// <summary>
        /// A number in range picks by 1-based position and takes precedence over a name. Otherwise
        /// the pet's name, without spaces and lower-cased, must equal the key. Example: with two
        /// pets, '2' gives the second pet, '3' falls through to name matching, and 'max' matches
        /// 'Max'.
        /// </summary>
        private static Pet PickPet(List<Pet> mine, string key)
        {
            if (int.TryParse(key, out int number) && number >= 1 && number <= mine.Count) return mine[number - 1];
            foreach (var pet in mine)
                if (pet.DisplayName.Replace(" ", "").ToLowerInvariant() == key) return pet;
            return null;
        }

        /// <summary>
        /// Leaves list mode and keeps the confirmation open for 60 seconds.
        /// </summary>
        private static TerminalNode AskDelete(Pet pick)
        {
            choosing = false;
            pendingRelease = pick.Id;
            pendingUntil = Time.unscaledTime + 60f;
            return TextNode(T("정말 " + pick.DisplayName + "을(를) 삭제할까요? 다시 데려올 수 없어요.\n\n'확인' 또는 '취소'를 입력하세요.",
                "Really delete " + pick.DisplayName + "? It cannot come back.\n\nType CONFIRM or DENY."));
        }

        /// <summary>
        /// A small dialogue over successive lines: the command, an optional choice from a list, and
        /// a confirmation. It returns null when the line is not part of that dialogue, so the later
        /// steps handle it.
        /// </summary>
        private static TerminalNode TerminalPetCommand(Terminal t)
        {
            var fTextAdded = AccessTools.Field(typeof(Terminal), "textAdded");
            object input = ScreenInput(t);
            if (input == null || fTextAdded == null) return null;
            int added = (int)fTextAdded.GetValue(t);
            string line = GetInputText(input) ?? "";
            if (added <= 0 || added > line.Length) return null;
            // The typed line is the last textAdded characters of the screen text, trimmed and
            // lower-cased; a count of zero, or one longer than the text, means there is no line.
            string typed = line.Substring(line.Length - added).Trim().ToLowerInvariant();
            if (typed.Length == 0) return null;
            var world = PetWorld.Active;
            if (world == null) return null;
            // Spaces are dropped, so 'delete pet 2' and 'deletepet2' read the same.
            string key = typed.Replace(" ", "");
            bool expired = Time.unscaledTime >= pendingUntil;

            // 1) confirming a deletion the user just asked for
            if (pendingRelease >= 0 && !expired)
            {
                // The pending deletion is cleared before the answer is checked, so any reply,
                // confirming or not, ends it.
                int id = pendingRelease;
                pendingRelease = -1;
                if (key == "confirm" || key == "c" || key == "확인" || key == "ㅇ" || key == "예" || key == "네")
                {
                    Pet target = null;
                    foreach (var p in world.AllPetsList()) if (p.Id == id) target = p;
                    if (target == null) return TextNode(T("그 펫이 이제 없어요.", "That pet is not here any more."));
                    world.RequestRelease(target);
                    return TextNode(T(target.DisplayName + "을(를) 삭제했어요.", target.DisplayName + " was deleted."));
                }
                // Any answer other than a confirm word cancels.
                return TextNode(T("취소했어요.", "Cancelled."));
            }
            // An expired request is dropped here as well.
            pendingRelease = -1;

            // 2) the list is shown: the next line is read as a number or a name
            if (choosing && !expired)
            {
                // A line that is neither a listed pet nor a cancel word falls through and is read
                // as a new command, or handed on.
                choosing = false;
                var picked = PickPet(world.AllPetsList(), key);
                if (picked != null) return AskDelete(picked);
                if (key == "deny" || key == "d" || key == "취소") return TextNode(T("취소했어요.", "Cancelled."));
            }
            choosing = false;

            // 3) the command itself: delete / deletepet <no. or name>
            string rest = null;
            // 'delete' is tried before 'deletepet', so 'deletepet2' leaves the rest 'pet2', and
            // the 'pet' strip below handles that. Example: 'delete pet 2' becomes key
            // 'deletepet2', then rest '2', which selects the second pet.
            foreach (var cmd in new[] { "delete", "deletepet", "펫삭제", "삭제" })
                if (key.StartsWith(cmd)) { rest = key.Substring(cmd.Length); break; }
            // Lines that do not start with a delete word are not pet commands.
            if (rest == null) return null;
            if (rest.StartsWith("pet")) rest = rest.Substring(3);
            var mine = world.AllPetsList();
            if (mine.Count == 0) return TextNode(T("함선에 펫이 없어요.", "There are no pets on the ship."));
            // A matching number or name goes straight to confirmation; an empty or unmatched rest
            // shows the numbered list.
            if (rest.Length > 0)
            {
                var picked = PickPet(mine, rest);
                if (picked != null) return AskDelete(picked);
            }
            var sb = new StringBuilder(T("펫 삭제\n", "DELETE A PET\n"));
            for (int i = 0; i < mine.Count; i++)
                sb.Append("\n").Append(i + 1).Append(". ").Append(mine[i].DisplayName)
                    .Append("  (").Append(mine[i].Species == PetSpecies.Cat ? T("고양이", "cat") : T("강아지", "dog")).Append(", Lv.").Append(mine[i].Level).Append(")");
            sb.Append(T("\n\n삭제할 펫의 번호나 이름을 입력하세요.", "\n\nType the number or name of the pet to delete."));
            // List mode expects the next line within 60 seconds.
            choosing = true;
            pendingUntil = Time.unscaledTime + 60f;
            return TextNode(sb.ToString());
        }

        /// <summary>
        /// Turns a purchase-like line into the node that the stock store keywords lead to for that
        /// item, so the terminal shows that item's own page.
        /// </summary>
        private static TerminalNode DirectShopNode(Terminal t)
        {
            // text typed on the CURRENT line only (the last textAdded characters of the screen text)
            object input = ScreenInput(t);
            FieldInfo fTextAdded = AccessTools.Field(typeof(Terminal), "textAdded");
            if (input == null || fTextAdded == null) return null;
            int added = (int)fTextAdded.GetValue(t);
            string line = GetInputText(input) ?? "";
            if (added <= 0 || added > line.Length) return null;
            string typed = line.Substring(line.Length - added).Trim();
            if (typed.Length == 0) return null;

            Log.LogInfo("[CozyPet] Terminal typed: '" + typed + "'");
            // any typed line counts as a possible purchase for the save hook
            PetWorld.LastUnlockBuy = Time.unscaledTime;
            string verb, target;
            int amount;
            // Lines that do not name a store item return null and go on to the stock parser.
            if (!ResolveShop(typed, out verb, out target, out amount)) return null;
            TerminalNode result = FindShopNode(t, verb, target);
            if (result == null) { Log.LogWarning("[CozyPet] Terminal: no " + verb + " page found for " + target); return null; }

            // Hand the node back with the amount set; the stock terminal loads it.
            if (verb == "buy")
            {
                // Only purchases carry an amount, already clamped to 1 to 10 by ResolveShop.
                var fAmount = AccessTools.Field(typeof(Terminal), "playerDefinedAmount");
                if (fAmount != null) fAmount.SetValue(t, amount);
            }
            Log.LogInfo("[CozyPet] Terminal " + verb + " -> " + target + " (" + result.name + ")");
            return result;
        }

        // Decides what the typed line means: a shop node ("buy" or "info" + a target, in any
        // spacing/casing: "buydogfood", "BUY DOG-FOOD 3", "info강아지사료"),
        // and the amount after it, or false to let Terminal parse the line itself.
        internal static bool ResolveShop(string typed, out string verb, out string target, out int amount)
        {
            // The amount stays 1 when no usable number is typed.
            verb = null; target = null; amount = 1;
            if (string.IsNullOrEmpty(typed)) return false;
            typed = typed.Trim().ToLowerInvariant();

            // letters-only form of the line and the leftover number (whichever arrangement was typed)
            var letters = new StringBuilder();
            string digits = "";
            // Digits and letters are split apart, and spaces, hyphens and punctuation drop out;
            // Hangul syllables count as letters. Example: 'BUY DOG-FOOD 3' and 'buy 3 dog food'
            // both give letters 'buydogfood' and digits '3'.
            foreach (char c in typed)
            {
                if (char.IsDigit(c)) digits += c;
                else if (char.IsLetter(c)) letters.Append(c);
            }
            string letterForm = letters.ToString();

            // The Korean verbs are two characters long, which is why the offset below is 2 for
            // them.
            if (letterForm.StartsWith("buy") || letterForm.StartsWith("구매") || letterForm.StartsWith("구입"))
                verb = "buy";
            else if (letterForm.StartsWith("info") || letterForm.StartsWith("정보"))
                verb = "info";

            string rest;
            // With no verb, the whole line is tried as a purchase, so typing just 'dogfood' buys
            // it.
            if (verb == null) { verb = "buy"; rest = letterForm; }
            else rest = letterForm.Substring(verb == "buy"
                ? (letterForm.StartsWith("buy") ? 3 : 2)
                : (letterForm.StartsWith("info") ? 4 : 2));

            // Each alias is checked for an exact or prefix match. The first target in Targets
            // order wins, and any letters after the alias are ignored.
            foreach (var t in Targets)
                for (int i = 1; i < t.Length && target == null; i++)
                    if (rest == t[i] || rest.StartsWith(t[i])) target = t[0];
            // A fragment of four or more letters counts when only aliases of one target start with
            // it. Example: 'dogf' gives dogfood, while 'dogc' starts both dogcarrier and
            // dogcushion, so nothing matches.
            if (target == null && rest.Length >= 4)          // unambiguous partial
            {
                string match = null; bool ambiguous = false;
                foreach (var t in Targets)
                    for (int i = 1; i < t.Length; i++)
                        if (t[i].StartsWith(rest)) { if (match != null && match != t[0]) ambiguous = true; match = t[0]; }
                if (!ambiguous) target = match;
            }
            if (target == null) return false;

            // One or two digits set the amount, which is then clamped to 1 to 10. Example: '15'
            // gives 10, '0' gives 1, and '100' is ignored, leaving 1.
            if (digits.Length > 0 && digits.Length < 3 && int.TryParse(digits, out int n)) amount = n;
            amount = Mathf.Clamp(amount, 1, 10);
            return true;
        }

        // the terminal node whose keyword pair (verb + target noun) leads to the target's own page
        internal static TerminalNode FindShopNode(Terminal t, string verb, string target)
        {
            // Scans every keyword whose word equals the verb, such as 'buy', together with its
            // compatible nouns. A noun whose word, with hyphens and spaces removed and
            // lower-cased, equals the target key gives the result node; for example the noun
            // 'dog-food' matches 'dogfood'. If nothing matches, the result is null.
            TerminalNodesList nodes = t != null ? t.terminalNodes : null;
            if (nodes == null || nodes.allKeywords == null) return null;
            foreach (var kw in nodes.allKeywords)
            {
                if (kw == null || kw.word == null || kw.word.ToLowerInvariant() != verb) continue;
                if (kw.compatibleNouns == null) continue;
                foreach (var cn in kw.compatibleNouns)
                {
                    if (cn == null || cn.noun == null || cn.result == null || cn.noun.word == null) continue;
                    string w = cn.noun.word.Replace("-", "").Replace(" ", "").ToLowerInvariant();
                    if (w == target) return cn.result;
                }
            }
            return null;
        }

        /// <summary>
        /// Lets other code apply the keyword changes to a terminal that has not had them yet.
        /// </summary>
        internal static void EnsureTerminalWords(Terminal t)
        {
            if (t != null && wordsDoneFor != t) AfterTerminalStart(t);
        }

        /// <summary>
        /// Rewrites the typed part of the screen so the stock parser sees joined words. Example:
        /// 'buy Dog Food' becomes 'buy dogfood', which matches the renamed keyword. Once any pair
        /// is joined, the whole typed part ends up lower-cased.
        /// </summary>
        private static void JoinShopWords(Terminal t)
        {
            try
            {
                object input = ScreenInput(t);
                if (input == null) return;
                var fTextAdded = AccessTools.Field(typeof(Terminal), "textAdded");
                if (fTextAdded == null) return;
                int added = (int)fTextAdded.GetValue(t);
                string line = GetInputText(input) ?? "";
                if (added <= 0 || added > line.Length) return;
                string tail = line.Substring(line.Length - added);
                string tailLower = tail.ToLowerInvariant();
                string joined = tailLower;
                // Pairs run in Joins order, spaced forms first, then hyphenated ones.
                foreach (var pair in Joins)
                    while (joined.Contains(pair[0]))
                        joined = joined.Replace(pair[0], pair[1]);
                // If nothing was joined, the screen text is left as it is, case included.
                if (joined == tailLower) return;

                var fModifying = AccessTools.Field(typeof(Terminal), "modifyingText");
                // modifyingText is raised for the write and lowered afterwards. textAdded is set
                // to the new length, so the typed line is still exactly the end of the screen
                // text.
                if (fModifying != null) fModifying.SetValue(t, true);
                string fixedLine = line.Substring(0, line.Length - added) + joined;
                SetInputText(input, fixedLine);
                var fCurrent = AccessTools.Field(typeof(Terminal), "currentText");
                if (fCurrent != null && fCurrent.FieldType == typeof(string)) fCurrent.SetValue(t, fixedLine);
                fTextAdded.SetValue(t, joined.Length);
                if (fModifying != null) fModifying.SetValue(t, false);
                Log.LogInfo("[CozyPet] Terminal line joined: '" + tail.Trim() + "' -> '" + joined.Trim() + "'");
            }
            catch (Exception ex) { Log.LogWarning("[CozyPet] Terminal join failed: " + ex.Message); }
        }

        /// <summary>
        /// Prepares a terminal's keywords: each shop keyword is renamed to its joined word and gets
        /// its Korean alias as an extra noun keyword. The alias copies the canonical keyword's
        /// settings and is added next to it in every keyword's compatible nouns, so 'buy 강아지사료'
        /// resolves like 'buy dogfood'. A repeat run finds the alias already present and adds
        /// nothing.
        /// </summary>
        private static void AfterTerminalStart(Terminal __instance)
        {
            // The terminal is marked before the work, so a failure below is not retried on every
            // typed line.
            if (__instance != null) wordsDoneFor = __instance;
            try
            {
                TerminalNodesList nodes = __instance != null ? __instance.terminalNodes : null;
                if (nodes == null || nodes.allKeywords == null) return;
                var all = new List<TerminalKeyword>(nodes.allKeywords);
                foreach (var spec in ShopWords)
                {
                    // The canonical keyword is matched with hyphens and spaces removed and
                    // lower-cased, so 'dog-food' and 'Dog Food' both qualify.
                    TerminalKeyword canonical = null;
                    foreach (var k in all)
                        if (k != null && k.word != null && k.word.Replace("-", "").Replace(" ", "").ToLowerInvariant() == spec[1])
                        { canonical = k; break; }
                    if (canonical == null) { Log.LogWarning("[CozyPet] Terminal word not found: " + spec[0]); continue; }
                    // Renaming makes the stock parser accept the joined word that JoinShopWords
                    // produces.
                    if (canonical.word != spec[1])
                    {
                        Log.LogInfo("[CozyPet] Terminal word '" + canonical.word + "' -> '" + spec[1] + "'");
                        canonical.word = spec[1];
                    }
                    for (int i = 2; i < spec.Length; i++)
                    {
                        bool present = false;
                        foreach (var k in all) if (k != null && k.word == spec[i]) { present = true; break; }
                        if (present) continue;
                        var alias = ScriptableObject.CreateInstance<TerminalKeyword>();
                        alias.name = "CozyPet_" + spec[1] + "_" + i;
                        alias.word = spec[i];
                        alias.isVerb = false;
                        alias.defaultVerb = canonical.defaultVerb;
                        alias.specialKeywordResult = canonical.specialKeywordResult;
                        alias.compatibleNouns = canonical.compatibleNouns;   // nouns never change: share
                        // every keyword that takes the canonical noun also takes the alias
                        foreach (var k in all)
                        {
                            if (k == null || k.compatibleNouns == null) continue;
                            // A keyword gets a new array with an extra (alias, same result) pair
                            // for each pair that uses the canonical noun; keywords without such a
                            // pair keep their array untouched.
                            var pairs = new List<CompatibleNoun>(k.compatibleNouns);
                            int orig = pairs.Count;
                            for (int p = 0; p < orig; p++)
                                if (pairs[p] != null && pairs[p].noun == canonical)
                                    pairs.Add(new CompatibleNoun(alias, pairs[p].result));
                            if (pairs.Count != orig) k.compatibleNouns = pairs.ToArray();
                        }
                        all.Add(alias);
                        Log.LogInfo("[CozyPet] Terminal word added: '" + spec[i] + "' = " + spec[1]);
                    }
                }
                // The list is written back once, with all new aliases appended.
                nodes.allKeywords = all.ToArray();
            }
            catch (Exception ex) { Log.LogWarning("[CozyPet] Terminal words failed: " + ex.Message); }
        }

        /// <summary>
        /// Each time the game saves, the pet world writes its own save as well; with no active
        /// world this does nothing.
        /// </summary>
        private static void AfterSaveGame() { PetWorld.Active?.SaveNow(); }
        private static void AfterPlayerUpdate(PlayerControllerB __instance) { PetWorld.Active?.HoldLayers(__instance); }
        private static void AfterResetShip() { PetWorld.Active?.OnShipReset(); }
        /// <summary>
        /// Only records a timestamp; both purchase RPCs and every typed terminal line update it.
        /// </summary>
        private static void AfterBuyUnlockable() { PetWorld.LastUnlockBuy = Time.unscaledTime; }

        // file 1/2/3 deleted from the Continue screen: its companion pet file goes too.
        private static void AfterDeleteFile(object __instance)
        {
            // fileToDelete is zero-based, so 0 maps to 'LCSaveFile1'. The companion pet save is
            // deleted and then marked fresh.
            try
            {
                var fFile = __instance.GetType().GetField("fileToDelete", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fFile == null) return;
                string companion = "LCSaveFile" + ((int)fFile.GetValue(__instance) + 1);
                PetSave.Delete(companion);
                PetSave.MarkFresh(companion);
            }
            catch (Exception ex) { Log.LogWarning("[CozyPet] Delete-save hook failed: " + ex.Message); }
        }

        // Emotes are blocked while the pet menu or the naming window is open.
        private static bool BlockEmote() { return !PetWorld.MenuOpen && !PetWorld.NamingOpen; }
        // the menu's own keys ([1]-[5] etc.) must not reach the game's scroll / item use
        // while the menu is open. Right after the menu closes, scroll input is still muted for a
        // moment so a click on a menu button cannot turn into an inventory scroll.
        private static bool BlockWhileMenu()
        {
            // Unlike BlockEmote, the pose window blocks these inputs too. The extra 0.15 s counts
            // from PetWorld.MenuClosedAt.
            return !PetWorld.MenuOpen && !PetWorld.NamingOpen && !PetWorld.PoseOpen
                && Time.unscaledTime > PetWorld.MenuClosedAt + 0.15f;
        }

        /// <summary>
        /// Shared by the three Update hooks; it makes sure the world exists before ticking it.
        /// </summary>
        private static void FramePostfix()
        {
            PetWorld.Ensure();
            PetWorld.Active?.Tick();
        }

        // walks up from the plugin folder up to 9 levels looking for the model or an "assets" folder
        private static string ResolveAssetFolder(string dllDirectory)
        {
            // At each level, the folder and its assets subfolder are checked for the dog model
            // only, and the search stops at the root. Example: starting from plugins/CozyPet/bin,
            // it tries bin, bin/assets, CozyPet, CozyPet/assets and so on upward. If nothing is
            // found, it returns the DLL folder, or an empty string if that is null.
            string dir = dllDirectory;
            for (int i = 0; i < 9 && !string.IsNullOrEmpty(dir); i++)
            {
                if (File.Exists(Path.Combine(dir, "CozyPet_Dog.glb"))) return dir;
                string assets = Path.Combine(dir, "assets");
                if (File.Exists(Path.Combine(assets, "CozyPet_Dog.glb"))) return assets;
                string parent = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(parent) || parent == dir) break;
                dir = parent;
            }
            return dllDirectory ?? string.Empty;
        }

        private void OnApplicationQuit()
        {
            // Removes only the patches made under this plugin's Harmony id.
            harmony?.UnpatchAll(harmony.Id);
        }
    }
}
