/*
 * Holds the pet table and the shared state around it: restoring saved pets, the takeoff day bonus,
 * saving, and client-side smoothing of pet movement. HostLoadAndDay restores a slot's pets the
 * first time it sees that slot name. It grants the day bonus on the frame the ship starts leaving
 * and writes through MarkDirty and SaveNow, either at once or at most every 30 seconds while
 * dirty. ClientFollow moves each pet toward its last network position and parents it to the ship
 * while it is aboard. Loading, clearing and saving all work on the pets dictionary, which is keyed
 * by ids taken from nextId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Tip keys passed to SendTip along with a target client id; stored as a byte and numbered
        /// from 1.
        /// </summary>
        enum Tip : byte { SpawnedDog = 1, SpawnedCat, Full, Follow, Stay, Removed, Preview, NoPet, Fetch, Collect,
            NoItems, Delivered, Collected, AllCollected, Level, LevelUpDog, LevelUpCat, Petted, DayBonus, Loaded, Renamed, NotYours, HitPet, Fed, WrongFood, PetFull, LookAtPet, Hungry, Starving, CushionHint, Claimed, NewOwner, CatIgnored, Fainted, Revived, GoneToSleep, NoPetToRest, PutToRest, NeedCushion, TestStarted, CarryStart, LaidOnCushion, PutDownOutside, PetLost, BroughtBack, HandsFull }
        /// <summary>
        /// Request kinds, also byte-backed and numbered from 1.
        /// </summary>
        enum Req : byte { SpawnDog = 1, SpawnCat, Command, RemoveMine, Preview, Level, Touch, Hit, Feed, Claim, Revive, Rest, Carry, PutDown, Release }

        /// <summary>
        /// Rename state held in nameEdits; Text and Original start as empty strings rather than
        /// null.
        /// </summary>
        sealed class NameEdit
        {
            public int PetId;
            public PetSpecies Species;
            public string Text = "";
            public string Original = "";
        }

        sealed class Entrance
        {
            public EntranceTeleport Tp;
            public bool ToBuilding;
            public int Id;
            public Transform Point;
        }

        /// <summary>
        /// Entry type for the static toastQueue.
        /// </summary>
        sealed class ToastItem
        {
            public string Key;
            public string Text;
            public string Kind;
            public bool Dynamic;
            public bool High;
        }

        /// <summary>
        /// Every live pet by Id; restored pets take their key from nextId++, and ClearAll empties
        /// this without resetting nextId.
        /// </summary>
        readonly Dictionary<int, Pet> pets = new Dictionary<int, Pet>();
        int nextId = 1;
        readonly System.Random rng = new System.Random();
        int lastFrame = -1;

        readonly List<Pet> lostPets = new List<Pet>();
        bool survivorAtTakeoff = true;

        EnemyAI[] enemyCache = new EnemyAI[0];
        readonly List<PetCushionFurniture> cushionCache = new List<PetCushionFurniture>();
        readonly HashSet<SupplyKind> cushSyncLogged = new HashSet<SupplyKind>();
        readonly Dictionary<Pet, float> doorBlocked = new Dictionary<Pet, float>();
        readonly HashSet<string> guardLogged = new HashSet<string>();
        TerminalAccessibleObject[] bigDoors = new TerminalAccessibleObject[0];
        DoorLock[] guardDoors = new DoorLock[0];
        readonly Dictionary<Component, NavMeshObstacle[]> obstaclesOf = new Dictionary<Component, NavMeshObstacle[]>();
        AnimatedObjectTrigger[] animDoors = new AnimatedObjectTrigger[0];
        readonly Dictionary<AnimatedObjectTrigger, float> animDoorCooldown = new Dictionary<AnimatedObjectTrigger, float>();
        readonly Dictionary<AnimatedObjectTrigger, float> animDoorTried = new Dictionary<AnimatedObjectTrigger, float>();
        int animDoorsLogged = -1;
        readonly HashSet<int> glassSeen = new HashSet<int>();
        readonly HashSet<string> stuckSpotLogged = new HashSet<string>();
        readonly Dictionary<Pet, float> panelSince = new Dictionary<Pet, float>();
        readonly Dictionary<Pet, float> panelPassUntil = new Dictionary<Pet, float>();
        float freshCheckAt = -1f;
        readonly List<NameEdit> nameEdits = new List<NameEdit>();
        int submitAtFrame = -1;
        int fieldStyleHeight = -1;
        DoorLock[] doorCache = new DoorLock[0];
        readonly Dictionary<DoorLock, float> doorCooldown = new Dictionary<DoorLock, float>();
        readonly Dictionary<DoorLock, Vector3> doorCenter = new Dictionary<DoorLock, Vector3>();
        readonly HashSet<DoorLock> lockedLogged = new HashSet<DoorLock>();
        readonly HashSet<DoorLock> nearLogged = new HashSet<DoorLock>();
        readonly HashSet<DoorLock> blockLogged = new HashSet<DoorLock>();
        readonly HashSet<DoorLock> passLogged = new HashSet<DoorLock>();
        List<Entrance> entrances = new List<Entrance>();
        bool armsWere = true;
        readonly HashSet<PlayerControllerB> armsHolding = new HashSet<PlayerControllerB>();
        readonly HashSet<PlayerControllerB> applied = new HashSet<PlayerControllerB>();
        readonly List<KeyValuePair<Pet, PetCushionFurniture>> stSleepers = new List<KeyValuePair<Pet, PetCushionFurniture>>();
        GrabbableObject[] itemCache = new GrabbableObject[0];
        readonly Dictionary<GrabbableObject, float> blacklist = new Dictionary<GrabbableObject, float>();
        readonly Dictionary<ulong, float> recentlyDropped = new Dictionary<ulong, float>();
        readonly List<Pet> sepList = new List<Pet>();
        readonly Dictionary<GrabbableObject, float> pendingDropSfx = new Dictionary<GrabbableObject, float>();
        readonly List<GrabbableObject> searchCands = new List<GrabbableObject>();
        readonly HashSet<int> navMissLogged = new HashSet<int>();
        readonly HashSet<string> navTypeLogged = new HashSet<string>();
        readonly Dictionary<int, float> nextNavTry = new Dictionary<int, float>();

        static readonly string[] HarmlessEnemies = { "manticoil", "locust", "docile", "butler bees" };
        /// <summary>
        /// Shared static buffers sized for 16 results each.
        /// </summary>
        static readonly RaycastHit[] guardHits = new RaycastHit[16];
        static readonly Collider[] stuckCols = new Collider[16];
        static readonly float[] PanelHeights = { 0.3f, 0.6f };
        static readonly float[] checkTimes = { 3f, 8f, 15f, 25f, 40f };
        internal static float LastUnlockBuy = -999f;
        static readonly Dictionary<string, string> attackTrigger = new Dictionary<string, string>();
        static readonly Dictionary<Type, AudioClip[]> attackSounds = new Dictionary<Type, AudioClip[]>();
        static readonly string[][] AttackWords =
        {
            new[] { "attack", "stab", "bite", "swing", "slash", "lunge", "punch", "strike", "claw", "kill", "slam", "smash" },
            new[] { "hitplayer", "hit" },
        };
        public static float MenuClosedAt = -10f;
        static readonly System.Diagnostics.Stopwatch perfWatch = new System.Diagnostics.Stopwatch();
        static readonly List<ToastItem> toastQueue = new List<ToastItem>();
        static readonly Dictionary<string, Texture2D> uiCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Ten entries, one for each level in the 1 to 10 range that loading clamps to.
        /// </summary>
        static readonly float[] SearchRangeByLevel = { 20f, 25f, 30f, 35f, 40f, 50f, 60f, 70f, 80f, 100f };

        // ================= host: processing =================

        static PlayerControllerB FavoriteAlive(Pet p)
        {
            // Picks the living, player-controlled player with the highest affection for this pet
            // and breaks ties by distance. For example, A at 50 and 10 m against B at 50 and 3 m
            // gives B. Returns null when nobody qualifies.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            PlayerControllerB best = null;
            // Starting at -1 lets a player with 0 affection still win when nobody scores higher.
            int bestScore = -1;
            float bestDist = float.MaxValue;
            foreach (var pl in round.allPlayerScripts)
            {
                if (pl == null || !pl.isPlayerControlled || pl.isPlayerDead) continue;
                int s = p.AffectionOf(KeyOf(pl));
                float d = Vector3.Distance(p.Go.transform.position, pl.transform.position);
                if (s > bestScore || (s == bestScore && d < bestDist)) { best = pl; bestScore = s; bestDist = d; }
            }
            return best;
        }

        /// <summary>
        /// With saveNow false this only flags the data, and the autosave in HostLoadAndDay writes
        /// it within about 30 seconds.
        /// </summary>
        void MarkDirty(bool saveNow)
        {
            dirty = true;
            if (saveNow) SaveNow();
        }
        internal void SaveNow()
        {
            // On a non-host, or before any slot has been loaded, nothing is written and dirty
            // stays set.
            if (!IsHost || loadedSlot == null) return;
            PetSave.Save(pets.Values);
            dirty = false;
        }

        // ================= host =================

        void HostLoadAndDay()
        {
            StartOfRound round = StartOfRound.Instance;
            // Until the round, the local player and the ship all exist, nothing loads and no bonus
            // or autosave runs.
            if (round == null || LocalPlayer == null || Elevator == null) return;

            // host save: restore the pets saved for the current slot
            string slot = PetSave.SlotName();
            // A loadedSlot of null also counts as a new slot, so the first call loads. After that,
            // each slot name loads only once until it changes.
            if (loadedSlot != slot)
            {
                loadedSlot = slot;
                ScheduleSaveCheck();
                PetSave.SaveData data = PetSave.Load();
                int n = 0;
                foreach (PetSave.PetData d in data.Pets)
                {
                    // The limit counts pets already present as well as loaded ones and is treated
                    // as at least 1. Saved pets past the limit are not spawned.
                    if (pets.Count >= Mathf.Max(1, CozyPetPlugin.MaxPets.Value)) break;
                    Transform e = Elevator;
                    // The first pet goes 1.2 left of the ship and every later one 1.2 right, all
                    // 2.5 behind it. The spot is grounded by raycast and falls back to the ship's
                    // height.
                    Vector3 pos = Ground(e.position + e.right * (n == 0 ? -1.2f : 1.2f) + e.forward * -2.5f, e.position.y);
                    // Species is clamped, so any stored value below 0 becomes 0 and any value
                    // above 1 becomes 1.
                    var p = Pet.Create(nextId++, (PetSpecies)(byte)Mathf.Clamp(d.Species, 0, 1),
                        network.LocalClientId, pos, e.eulerAngles.y, transform, true);
                    p.OwnerKey = d.OwnerKey ?? "";
                    p.Name = PetNames.Clean(d.Name);
                    // A negative stored hunger is read as "not saved" and becomes 80; otherwise it
                    // is clamped to 0..100.
                    p.Hunger = d.Hunger >= 0f ? Mathf.Clamp(d.Hunger, 0f, 100f) : 80f;
                    // ApplyLevel must come first: the Xp floor and MaxHp used on the next two
                    // lines depend on the level.
                    p.ApplyLevel(Mathf.Clamp(d.Level, 1, 10));
                    p.Xp = Mathf.Max(d.Xp, p.XpFloor);
                    // A stored Hp of 0 or less restores a full MaxHp; otherwise it is capped at
                    // the level's MaxHp.
                    p.Hp = d.Hp > 0 ? Mathf.Min(d.Hp, p.MaxHp) : p.MaxHp;
                    if (d.Affection != null) foreach (var kv in d.Affection) p.Affection[kv.Key] = Mathf.Clamp(kv.Value, 0, 100);
                    ResolveOwner(p);
                    pets[p.Id] = p;
                    n++;
                }
                if (n > 0) { CozyPetPlugin.Log.LogInfo("[CozyPet] Loaded " + n + " pet(s) for " + slot); SendTip(network.LocalClientId, Tip.Loaded); nextSend = 0f; }
            }

            // day bonus once per takeoff; owners and leaders are told a moment later
            bool leaving = round.shipIsLeaving && !round.inShipPhase;
            if (leaving && !wasLeaving && pets.Count > 0)
            {
                CozyPetPlugin.Log.LogInfo("[CozyPet] Ship is leaving: day bonus for " + pets.Count + " pet(s).");
                // The told set makes sure a client who owns or leads several pets, or is both
                // owner and leader, is queued only once.
                var told = new HashSet<ulong>();
                foreach (var p in pets.Values)
                {
                    p.PetsToday.Clear();
                    DayAffection(p);
                    if (told.Add(p.Owner)) dayBonusTo.Add(p.Owner);
                    if (told.Add(p.Leader)) dayBonusTo.Add(p.Leader);
                    GrantXp(p, 40);
                }
                // The bonus XP and affection are written to disk right away rather than waiting
                // for the autosave.
                MarkDirty(true);
                // The tips go out 2.5 seconds later through the dayBonusTo check below.
                dayBonusAt = Time.time + 2.5f;
            }
            wasLeaving = leaving;
            if (dayBonusTo.Count > 0 && Time.time >= dayBonusAt)
            {
                foreach (ulong c in dayBonusTo) SendTip(c, Tip.DayBonus);
                dayBonusTo.Clear();
            }

            // Unscaled time keeps the 30-second autosave spacing independent of the time scale.
            if (dirty && Time.unscaledTime > nextAutoSave)
            {
                nextAutoSave = Time.unscaledTime + 30f;
                SaveNow();
            }
        }

        readonly List<ulong> dayBonusTo = new List<ulong>();

        /// <summary>For save reset: clear and delete slot records.</summary>
        internal void OnShipReset()
        {
            if (!IsHost) return;
            ClearAll();
            PetSave.Delete(PetSave.SlotName());
            // Marking the current slot as loaded keeps HostLoadAndDay from treating it as new and
            // running its load path again.
            loadedSlot = PetSave.SlotName();
            nextSend = 0f;
        }

        // ================= clients and common =================

        void ClientFollow(Pet p, float dt)
        {
            if (!p.HasNet) return;   // no new packet yet since this spawn: stay still until one arrives
            if (ClientHold(p)) return;
            Transform e = Elevator;
            Transform t = p.Go.transform;
            // Passing true to SetParent keeps the world pose, so switching between ship and world
            // parent causes no visible jump.
            bool aboard = p.NetInShip && e != null;
            if (aboard && t.parent != e) t.SetParent(e, true);
            if (!aboard && t.parent != transform) t.SetParent(transform, true);

            // aboard the ship, follow in ship-local space so takeoff does not shake it;
            // damped interpolation, snapping when far off.
            Vector3 cur = aboard ? t.localPosition : t.position;
            // The blend factor depends on frame time, which makes the damping frame-rate
            // independent. At 60 fps, dt is about 0.0167 and exp(-0.2) is about 0.82, so blend is
            // about 0.18 and the pet closes roughly 18% of the gap each frame.
            float blend = 1f - Mathf.Exp(-12f * dt);
            // A gap of more than 4 units is treated as a teleport and snaps straight to NetPos.
            Vector3 nextPos = Vector3.Distance(cur, p.NetPos) > 4f ? p.NetPos : Vector3.Lerp(cur, p.NetPos, blend);
            Quaternion nextRot = Quaternion.Slerp(aboard ? t.localRotation : t.rotation,
                Quaternion.Euler(0f, p.NetYaw, 0f), blend);
            if (aboard) { t.localPosition = nextPos; t.localRotation = nextRot; }
            else { t.position = nextPos; t.rotation = nextRot; }
            if (p.Carried != null) p.Carried.isInFactory = p.Inside;   // the carried object changes scene with it
        }

        // ================= common services =================

        /// <summary>Ring of dots at the collect point, shown only to the owner; built on first use.</summary>
        void UpdateMarker(Pet p)
        {
            PlayerControllerB local = LocalPlayer;
            // Only the owner sees the ring, and only while a collect point is set and the pet is
            // on the Collect command.
            bool show = p.HasPoint && p.Command == PetCommand.Collect && local != null && local.actualClientId == p.Owner;
            if (!show)
            {
                // The marker is hidden rather than destroyed, so it is reused when it shows again.
                if (p.Marker != null) p.Marker.SetActive(false);
                return;
            }
            if (p.Marker == null)
            {
                p.Marker = new GameObject("CozyPet_CollectSpot");
                p.Marker.transform.SetParent(transform, false);
                Material gold = PetMaterials.Make("CozyPet_Spot", new Color(1f, 0.6f, 0.2f), null, 0.3f, 0f,
                    new Color(1f, 0.5f, 0.15f) * 2f);
                // Twelve dots sit 30 degrees apart on a 0.9 radius ring. For example, i = 3 gives
                // an angle of π/2 and a position of (0, 0.05, 0.9). Each dot's collider is removed
                // first.
                for (int i = 0; i < 12; i++)
                {
                    GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Collider c = dot.GetComponent<Collider>();
                    if (c != null) Destroy(c);
                    dot.transform.SetParent(p.Marker.transform, false);
                    float ang = i / 12f * Mathf.PI * 2f;
                    dot.transform.localPosition = new Vector3(Mathf.Cos(ang) * 0.9f, 0.05f, Mathf.Sin(ang) * 0.9f);
                    dot.transform.localScale = Vector3.one * 0.12f;
                    Renderer rend = dot.GetComponent<Renderer>();
                    if (rend != null) { if (gold != null) rend.sharedMaterial = gold; rend.shadowCastingMode = ShadowCastingMode.Off; }
                }
            }
            p.Marker.SetActive(true);
            p.Marker.transform.position = p.Point;
            // Spins the ring at 30 degrees per second.
            p.Marker.transform.rotation = Quaternion.Euler(0f, Time.time * 30f, 0f);
        }

        void ClearAll()
        {
            foreach (Pet p in pets.Values)
            {
                // A carried item is released before its pet is destroyed. It is unparented only
                // when it is still parented to this pet's mouth.
                if (p.Carried != null)
                {
                    p.Carried.isHeldByEnemy = false;
                    if (p.Carried.parentObject == p.Mouth) p.Carried.parentObject = null;
                }
                p.Destroy();
            }
            // The item blacklist and recent-drop records are cleared together with the pets.
            pets.Clear(); blacklist.Clear(); recentlyDropped.Clear();
        }

        /// <summary>
        /// Ignores height; for example, (0,0,0) and (3,5,4) are 5 apart.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        static Transform Elevator => StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        static PlayerControllerB LocalPlayer => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Matches only player-controlled slots and returns null when none has this client id.
        /// </summary>
        internal static PlayerControllerB PlayerById(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            foreach (PlayerControllerB pl in round.allPlayerScripts)
                if (pl != null && pl.isPlayerControlled && pl.actualClientId == clientId) return pl;
            return null;
        }
        internal static string PlayerName(ulong clientId)
        {
            PlayerControllerB pl = PlayerById(clientId);
            // Falls back to "?" when the player isn't found or has an empty name.
            return pl != null && !string.IsNullOrEmpty(pl.playerUsername) ? pl.playerUsername : "?";
        }

        /// <summary>
        /// Same search as FavoriteAlive, but by distance alone.
        /// </summary>
        static PlayerControllerB NearestAlive(Vector3 pos)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float d = Vector3.Distance(pos, p.transform.position);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Casts from 1.2 above the point down to 4 units, so it finds floor between 1.2 above and
        /// 2.8 below. With no round the mask is -1, which covers all layers. On a miss, y becomes
        /// fallbackY when one is given; the NaN default leaves y unchanged.
        /// </summary>
        static Vector3 Ground(Vector3 p, float fallbackY = float.NaN)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            if (!float.IsNaN(fallbackY)) p.y = fallbackY;
            return p;
        }
    }
}
