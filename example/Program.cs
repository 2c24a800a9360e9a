// The loader's and the host game's part, and no more: loads the CozyPet plug-in as a BepInEx-style
// loader does (a game object with the plug-in component, whose Awake runs), sets up the stand-in
// host (network host, ship round, local player, terminal with its words), ticks frames, and reads
// typed lines. A plain line is typed at the terminal; "key F9" presses a key ("key E" grabs the
// nearest item, "click" uses the held one, "scroll -1" turns the wheel); "walk 10 0" walks the
// player to x 10, z 0; "pets" lists the pets; "enemy 5 5" puts a monster at x 5, z 5; "press Close"
// presses the on-screen button with that text; "text Rex" types into the focused field; "tick 50"
// runs 50 frames; "land" pulls the ship's lever; "leave" pulls it again on the moon (the ship
// takes off and the host saves). After each line it prints what the terminal shows and the HUD's
// text; the log prints as it is written.
using System;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CozyPet.Example
{
    public sealed class Host
    {
        public CozyPetPlugin Plugin;
        public StartOfRound Round;
        public PlayerControllerB Player;
        public Terminal Terminal;

        /// <summary>Loads the plug-in with its config under configFolder, then builds the ship.</summary>
        public static Host Start(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            var host = new Host();
            var manager = new GameObject("BepInEx_Manager");
            host.Plugin = manager.AddComponent<CozyPetPlugin>();

            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();

            var ship = new GameObject("Ship");
            host.Round = ship.AddComponent<StartOfRound>();
            host.Round.elevatorTransform = ship.transform;
            host.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            host.Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();

            var body = new GameObject("Player");
            body.transform.SetParent(ship.transform, false);
            host.Player = body.AddComponent<PlayerControllerB>();
            host.Player.quickMenuManager = menu;
            host.Player.gameplayCamera = body.AddComponent<Camera>();
            host.Round.allPlayerScripts = new[] { host.Player };
            GameNetworkManager.Instance.localPlayerController = host.Player;

            // The terminal's own words: the verbs and the store page. Its Awake runs when the
            // component is added, once the words are in place.
            var screen = new GameObject("Terminal");
            screen.SetActive(false);
            var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var store = ScriptableObject.CreateInstance<TerminalNode>();
            store.displayText = "\nWelcome to the store. Your balance is [playerCredits].\n[buyableItemsList]\n\n";
            store.clearPreviousText = true;
            nodes.allKeywords = new[] { Word("buy", true), Word("info", true), Word("confirm", false), Word("deny", false), Word("store", false, store) };
            host.Terminal = screen.AddComponent<Terminal>();
            host.Terminal.terminalNodes = nodes;
            host.Terminal.screenText = screen.AddComponent<TMPro.TMP_InputField>();
            host.Terminal.groupCredits = 500;
            screen.SetActive(true);
            host.Frames(1);
            return host;
        }

        static TerminalKeyword Word(string word, bool isVerb, TerminalNode result = null)
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = keyword.word = word;
            keyword.isVerb = isVerb;
            keyword.specialKeywordResult = result;
            keyword.compatibleNouns = new CompatibleNoun[0];
            return keyword;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Tick(0.02f);
        }

        /// <summary>Types a line at the terminal and presses enter; returns the screen text.</summary>
        public string Type(string line)
        {
            Terminal.screenText.text += line;
            Terminal.textAdded = line.Length;
            Terminal.OnSubmit();
            Frames(1);
            return Terminal.screenText.text;
        }

        /// <summary>Walks the local player in a straight line to (x, z) at 4 m/s, a frame at a time.</summary>
        public void Walk(float x, float z)
        {
            var to = new Vector3(x, Player.transform.position.y, z);
            while (Player.transform.position != to)
            {
                Player.transform.position = Vector3.MoveTowards(Player.transform.position, to, 4f * 0.02f);
                Frames(1);
            }
        }

        /// <summary>A monster of the moon appears at (x, z), outside, with 3 HP.</summary>
        public EnemyAI Enemy(float x, float z)
        {
            var body = new GameObject("Monster");
            body.transform.position = new Vector3(x, 0f, z);
            body.AddComponent<NetworkObject>().Spawn();
            var enemy = body.AddComponent<EnemyAI>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = "Monster";
            enemy.isOutside = true;
            enemy.agent = body.AddComponent<UnityEngine.AI.NavMeshAgent>();
            return enemy;
        }

        public void Key(string name)
        {
            Keyboard.Press(name);
            Frames(1);
        }

        public static void Main(string[] args)
        {
            var host = Start(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("key ")) host.Key(line.Substring(4));
                else if (line.StartsWith("tick ")) host.Frames(int.Parse(line.Substring(5)));
                else if (line.StartsWith("walk ")) { var xz = line.Split(' '); host.Walk(float.Parse(xz[1]), float.Parse(xz[2])); }
                else if (line.StartsWith("enemy ")) { var xz = line.Split(' '); host.Enemy(float.Parse(xz[1]), float.Parse(xz[2])); }
                else if (line.StartsWith("press ")) { GUI.ClickNext.Add(line.Substring(6)); host.Frames(1); }
                else if (line.StartsWith("text ")) { GUI.TypeNext = line.Substring(5); host.Frames(1); }
                else if (line == "pets")
                    foreach (var p in CozyPet.PetWorld.Active.MyPetsList())
                        Console.WriteLine($"[pet] #{p.Id} {p.DisplayName} {p.Species} Lv.{p.Level} HP {p.Hp}/{p.MaxHp} hunger {p.Hunger:0} at {p.Go.transform.position} fainted={p.Fainted} resting={p.Resting} carrying={p.Carried?.itemProperties.itemName} action={p.Action} target={p.Target?.name}; player at {host.Player.transform.position}");
                else if (line.StartsWith("scroll ")) { Mouse.Scroll(float.Parse(line.Substring(7))); host.Frames(1); }
                else if (line == "click") { Mouse.PressLeft(); host.Frames(1); }
                else if (line == "leave") { host.Round.ShipLeave(); host.Frames(300); }
                else if (line == "land") { host.Round.StartGame(); host.Frames(1); }
                else Console.WriteLine("[terminal]" + host.Type(line));
                foreach (string drawn in System.Linq.Enumerable.Distinct(GUI.Drawn)) Console.WriteLine("[hud] " + drawn);
            }
        }
    }
}
