// The loader's and the host game's part, and no more: loads the CozyPet plug-in as a BepInEx-style
// loader does (a game object with the plug-in component, whose Awake runs), sets up the stand-in
// host (network host, ship round, local player, terminal with its words), ticks frames, and reads
// typed lines. A plain line is typed at the terminal; "key F9" presses a key ("key E" grabs the
// nearest item, "click" uses the held one, "scroll -1" turns the wheel); "walk 10 0" walks the
// player to x 10, z 0; "pets" lists the pets; "enemy 5 5" puts a monster at x 5, z 5; "press Close"
// presses the on-screen button with that text; "text Rex" types into the focused field; "slide
// Height 30" moves the first slider after the label "Height" to 30; "tick 50" runs 50 frames;
// "land" pulls the ship's lever; "leave" pulls it again on the moon (the ship takes off and the
// host saves); "reset" resets the ship as after a lost game; "deletefile" presses the main menu's
// delete button for save file 1; "join" starts a client in its own load context and "client pets"
// runs a line on it. After each line it prints what the terminal shows and the HUD's text; the
// log prints as it is written. The local player has a body and a first-person arms model, each
// with its arm bones.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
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
        /// <summary>The other side's player as this game sees it, once a client has joined.</summary>
        public PlayerControllerB Remote;
        /// <summary>The other side's frame (Step) and line runner (Run), in its own load context.</summary>
        Func<float[], float[]> peer;
        Action<string> peerRun;
        float[] peerPose;
        TextWriter output = Console.Out;

        /// <summary>Loads the plug-in with its config under configFolder, then builds the ship.</summary>
        public static Host Start(string configFolder, bool client = false)
        {
            Paths.ConfigPath = configFolder;
            var host = new Host();
            var manager = new GameObject("BepInEx_Manager");
            host.Plugin = manager.AddComponent<CozyPetPlugin>();

            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (client) network.StartClient(); else network.StartHost();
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
            host.Player.actualClientId = network.LocalClientId;
            host.Player.thisPlayerModel = Model(body, "Body");
            host.Player.thisPlayerModelArms = Model(body, "Arms");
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

        /// <summary>
        /// A model of the player prefab (body or first-person arms): a skinned mesh whose root bone
        /// holds each side's upper arm, lower arm and hand.
        /// </summary>
        static SkinnedMeshRenderer Model(GameObject player, string name)
        {
            var model = new GameObject(name);
            model.transform.SetParent(player.transform, false);
            var mesh = model.AddComponent<SkinnedMeshRenderer>();
            mesh.rootBone = new GameObject(name + "Root").transform;
            mesh.rootBone.SetParent(model.transform, false);
            foreach (string side in new[] { "l", "r" })
            {
                Transform bone = mesh.rootBone;
                foreach (string part in new[] { "upperarm.", "lowerarm.", "hand." })
                {
                    var next = new GameObject(part + side).transform;
                    next.SetParent(bone, false);
                    bone = next;
                }
            }
            return mesh;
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

        /// <summary>Runs frames of this side and, once a client has joined, of the other side too.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                float[] pose = Step(peerPose);
                if (peer != null) peerPose = peer(pose);
            }
        }

        /// <summary>
        /// One frame, after the other side's player moved to its pose (x, y, z, yaw, inside) as the
        /// host game syncs players; returns this side's player pose.
        /// </summary>
        public float[] Step(float[] other)
        {
            if (other != null && Remote != null)
            {
                Remote.transform.position = new Vector3(other[0], other[1], other[2]);
                Remote.transform.eulerAngles = new Vector3(0f, other[3], 0f);
                Remote.isInsideFactory = other[4] > 0f;
            }
            PlayerLoop.Tick(0.02f);
            var at = Player.transform;
            return new[] { at.position.x, at.position.y, at.position.z, at.eulerAngles.y, Player.isInsideFactory ? 1f : 0f };
        }

        /// <summary>A player of the other side joins this game's round, in client id order.</summary>
        void AddRemote(ulong clientId)
        {
            Remote = new GameObject("Player " + clientId).AddComponent<PlayerControllerB>();
            Remote.actualClientId = clientId;
            Round.allPlayerScripts = clientId < Player.actualClientId ? new[] { Remote, Player } : new[] { Player, Remote };
        }

        /// <summary>
        /// A second copy of the game with the plug-in starts as a client, as on another machine: in
        /// its own load context, so it has its own engine, game and plug-in, and only the network
        /// wire is shared. Its frames run with this side's.
        /// </summary>
        public void Join(string configFolder)
        {
            var game = new Machine();
            var type = game.LoadFromAssemblyPath(typeof(Host).Assembly.Location).GetType(typeof(Host).FullName);
            var links = (Delegate[])type.GetMethod(nameof(StartClient)).Invoke(null, new object[] { configFolder, (Func<float[], float[]>)Step });
            peerRun = (Action<string>)links[0];
            peer = (Func<float[], float[]>)links[1];
            AddRemote(1);
            Frames(1);
        }

        /// <summary>Runs in the client's load context: starts the client; returns its line runner and frame.</summary>
        public static Delegate[] StartClient(string configFolder, Func<float[], float[]> host)
        {
            var tagged = new Tagged();
            BepInEx.Logging.ManualLogSource.Output = tagged;
            var client = Start(configFolder, true);
            client.output = tagged;
            client.peer = host;
            client.AddRemote(NetworkManager.ServerClientId);
            return new Delegate[] { (Action<string>)client.Run, (Func<float[], float[]>)client.Step };
        }

        /// <summary>The client leaves: its network stops and the host sees its player go.</summary>
        public void Quit()
        {
            if (peerRun == null) return;
            peerRun("quit");
            peerRun = null;
            peer = null;
            Remote.isPlayerControlled = false;
            Frames(1);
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

        /// <summary>
        /// Runs one typed line (see the top of this file); "join" starts a client, "client key F9"
        /// runs a line on it, "client quit" makes it leave.
        /// </summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line == "client quit") { Quit(); return; }
            if (line.StartsWith("client ") && peerRun != null) { peerRun(line.Substring(7)); return; }
            if (line == "join") Join(Paths.ConfigPath + "-client");
            else if (line == "quit") NetworkManager.Singleton?.Shutdown();
            else if (line.StartsWith("key ")) Key(line.Substring(4));
            else if (line.StartsWith("tick ")) Frames(int.Parse(line.Substring(5)));
            else if (line.StartsWith("walk ")) { var xz = line.Split(' '); Walk(float.Parse(xz[1]), float.Parse(xz[2])); }
            else if (line.StartsWith("enemy ")) { var xz = line.Split(' '); Enemy(float.Parse(xz[1]), float.Parse(xz[2])); }
            else if (line.StartsWith("press ")) { GUI.ClickNext.Add(line.Substring(6)); Frames(1); }
            else if (line.StartsWith("text ")) { GUI.TypeNext = line.Substring(5); Frames(1); }
            else if (line.StartsWith("slide ")) { int at = line.LastIndexOf(' '); GUI.SlideAfter = line.Substring(6, at - 6); GUI.SlideTo = float.Parse(line.Substring(at + 1)); Frames(1); }
            else if (line == "pets")
                foreach (var p in CozyPet.PetWorld.Active.AllPetsList())
                    output.WriteLine($"[pet] #{p.Id} {p.DisplayName} {p.Species} Lv.{p.Level} HP {p.Hp}/{p.MaxHp} hunger {p.Hunger:0} at {p.Go.transform.position} fainted={p.Fainted} resting={p.Resting} carrying={p.Carried?.itemProperties.itemName} action={p.Action} target={p.Target?.name} command={p.Command} owner={p.Owner}; player at {Player.transform.position}");
            else if (line.StartsWith("scroll ")) { Mouse.Scroll(float.Parse(line.Substring(7))); Frames(1); }
            else if (line == "click") { Mouse.PressLeft(); Frames(1); }
            else if (line == "leave") { Round.ShipLeave(); Frames(300); }
            else if (line == "land") { Round.StartGame(); Frames(1); }
            else if (line == "reset") { Round.ResetShip(); Frames(1); }
            else if (line == "deletefile") new GameObject("DeleteFileButton").AddComponent<DeleteFileButton>().DeleteFile();
            else output.WriteLine("[terminal]" + Type(line));
            foreach (string drawn in System.Linq.Enumerable.Distinct(GUI.Drawn)) output.WriteLine("[hud] " + drawn);
        }

        public static void Main(string[] args)
        {
            var host = Start(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line);
        }
    }

    /// <summary>The client game's own assemblies load again in here; the rest is shared with the host's.</summary>
    sealed class Machine : AssemblyLoadContext
    {
        static readonly string[] Own = { "CozyPet", "Stubs", "Unity.InputSystem" };

        public Machine() : base("client") { }

        protected override Assembly Load(AssemblyName name) =>
            Array.IndexOf(Own, name.Name) < 0 ? null : LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
    }

    /// <summary>The client's log and output, marked as the client's on the shared console.</summary>
    sealed class Tagged : StringWriter
    {
        public override void WriteLine(string value) => Console.WriteLine("[client] " + value);
    }
}
