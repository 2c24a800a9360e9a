/*
 * Holds everything one machine tracks about a single pet: identity and ownership, behaviour,
 * combat and carry timers, level, XP and HP, per-key affection, and the Unity objects that make up
 * its body. Create builds an inactive root, gives it a NavMeshAgent only on the host, loads the
 * species model, and adds scan node, touch trigger and hitbox children before activating it. Each
 * frame, UpdateVisual plays the clip named by the Anim byte (set through SetAnim) at a
 * speed-scaled rate, ends any red flash, and refreshes the scan text at most once a second.
 * PetHitbox passes hits from the local player to PetWorld.Active. Destroy releases sounds, marker,
 * model and root.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using BepInEx.Logging;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace CozyPet;

/// <summary>
/// One pet as this machine sees it. Only the host gives him a navigation agent; other machines only render
/// what they are told.
/// </summary>
internal sealed class Pet
{
    public int Id;
    public PetSpecies Species;
    /// <summary>The client that owns this pet.</summary>
    public ulong Owner;
    /// <summary>
    /// Create starts Leader equal to Owner; Controls accepts either id.
    /// </summary>
    public ulong Leader;
    public string Name = "";
    /// <summary>
    /// With no name set, shows a localized species word instead.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Name) ? (Species == PetSpecies.Cat ? CozyPetPlugin.T("고양이", "Kitty") : CozyPetPlugin.T("강아지", "Doggy")) : Name;
    /// <summary>Whether this client may control the pet: the one it is with now, or the owner.</summary>
    public bool Controls(ulong clientId) => Owner == clientId || Leader == clientId;
    public PetCommand Command;

    public bool BedWalk;
    public bool NetInShip, InShip, Inside;
    public GameObject Go;
    public GlbScene Model;
    public NavMeshAgent Agent;
    public ScanNodeProperties Scan;
    public float Scale, IdleTimer;
    public float IdleNext = 8f;
    public float HoldUntil, StayTimer, ForcedUntil;
    public int Level = 1;
    public int Hp = 30;
    public int MaxHp = 30;
    /// <summary>Affection per owner key, 0..100.</summary>
    public readonly Dictionary<string, int> Affection = new();
    public readonly Dictionary<string, int> PetsToday = new();
    public readonly Dictionary<string, int> AffToday = new();
    public string OwnerKey = "";
    public float Hunger = 80;
    public float AffectionChangedAt = -10;
    public bool HasNet;
    public Vector3 NetPos;
    public float NetYaw, HungerTimer;
    public float NextFoodBubble;
    public readonly Dictionary<ulong, float> PetCooldown = new(), HitCooldown = new();
    public bool HungryWarned, StarveWarned;
    public int LocalAffection;
    public Transform Mouth;
    public ulong CarriedId;
    public GrabbableObject Carried;
    public List<Renderer> CarriedRenderers;
    public GrabbableObject Target;
    public float TargetSince, NextSearch;
    public float ActionUntil, ActionAt;
    public float Speed;
    public Vector3 LastGoal = new(1e6f, 1e6f, 1e6f);
    public byte Anim;
    public float AnimTime;
    public float StuckFor, NextRepath;
    public float NextDoorCheck, DoorWaitUntil, LockedWait;
    public float BackoffUntil;
    public Vector3 BackoffPoint;
    public byte Bubble;
    public float BubbleUntil;
    public float NextHurtBubble, NextRegen;

    public int Action;
    public bool HasPoint;
    public Vector3 Point;
    public Vector3? TestTarget;
    public string HoldClip, ForcedClip;
    public int PreviewIndex;
    /// <summary>
    /// Packs Resting into bit 0 and Fainted into bit 1 of one byte, so both travel together.
    /// </summary>
    public byte Flags;

    public bool Resting
    {
        get => (Flags & 1) != 0;
        // Sets or clears only bit 0, leaving Fainted untouched.
        set => Flags = (byte)(value ? Flags | 1 : Flags & ~1);
    }
    public bool RestedThisOrbit;

    public bool Fainted
    {
        get => (Flags & 2) != 0;
        set => Flags = (byte)(value ? Flags | 2 : Flags & ~2);
    }
    /// <summary>
    /// ulong.MaxValue marks "nobody". LocalClient starts at MaxValue - 1, so an unset local id
    /// never matches NoCarrier.
    /// </summary>
    public const ulong NoCarrier = ulong.MaxValue;
    /// <summary>The client carrying him, or NoCarrier.</summary>
    public ulong CarriedBy = NoCarrier;
    public float FleeUntil;
    public float NextAttack, NextDamage, NextCombatScan, BarkedAt;
    public int BiteCount;
    public EnemyAI Foe;
    /// <summary>Which way he is swinging while he holds his own.</summary>
    public float CircleSide = 1f;
    public Vector3 FleeTarget, FleeDir;
    public bool Afraid;
    public int DogPhase;
    public float PhaseUntil;
    public Vector3 RetreatTarget;
    public float SafeSince, NextFleePick;
    public float NextLure;
    public EnemyAI LuredFoe;
    public Vector3 LastDoorPos;
    public PetCushionFurniture RestCushion;
    public bool NeedCushionTold;
    public InteractTrigger TouchTrigger;
    public GameObject Bowl;
    public float NoItemTipAt;
    public int CollectedCount;
    public GameObject Marker;
    private float nextScanRefresh;
    public static Action<Pet> Touched;

    /// <summary>Reuse InteractTrigger's own arrow sprite so the pet reads as interactable without a game UI asset.</summary>
    private static Sprite hoverIcon;

    public static ulong LocalClient = ulong.MaxValue - 1;

    /// <summary>
    /// Indexed by Level - 1: level 1 has 30 HP, level 10 has 100.
    /// </summary>
    public static readonly int[] MaxHpByLevel = { 30, 35, 40, 45, 55, 60, 70, 80, 90, 100 };

    /// <summary>
    /// XpForLevel is 0-based while Level starts at 1, so XpForLevel[Level] is the total for the
    /// next level. At level 3 this gives 450, and at level 10 it stays at the 3200 cap.
    /// </summary>
    public int XpNext => Level < 10 ? XpForLevel[Level] : XpForLevel[9];

    /// <summary>XP at the start of the current level, so a HUD can show progress within one level.</summary>
    public int XpFloor => XpForLevel[Mathf.Clamp(Level - 1, 0, 9)];

    /// <summary>Total XP needed to reach each level.</summary>
    public static readonly int[] XpForLevel = { 0, 100, 250, 450, 700, 1000, 1400, 1900, 2500, 3200 };

    /// <summary>
    /// Sets the level and rescales his HP to the new maximum.
    /// </summary>
    public void ApplyLevel(int level)
    {
        // The clamp keeps Level - 1 inside MaxHpByLevel.
        Level = Mathf.Clamp(level, 1, 10);
        int max = MaxHpByLevel[Level - 1];
        // Keeps the same share of HP under the new maximum; for example, 15 of 30 going to a max
        // of 35 becomes round(17.5) = 18. A MaxHp of 0 means no maximum was set yet, so he starts
        // full.
        Hp = MaxHp == 0 ? max : Mathf.Clamp(Mathf.RoundToInt(Hp * ((float)max / Mathf.Max(1, MaxHp))), 1, max);
        if (Hp > max || Hp <= 0) Hp = max;
        MaxHp = max;
    }

    public void SetLocalAffection(int v)
    {
        if (v != LocalAffection)
        {
            LocalAffection = v;
            // AffectionChangedAt moves only on a real change, so repeated equal values do not
            // restart whatever keys off it.
            AffectionChangedAt = Time.unscaledTime;
        }
    }

    /// <summary>Adds XP and returns how many levels were gained. Each level up refills his HP.</summary>
    public int AddXp(int amount)
    {
        if (amount <= 0) return 0;
        // Capping Xp at the last threshold keeps it from growing past level 10's total.
        Xp = Mathf.Min(Xp + amount, XpForLevel[9]);
        int gained = 0;
        // Loops so one large award can pass several thresholds: at level 1 with 0 XP, AddXp(300)
        // passes 100 and 250, stops below 450, returns 2, and leaves him at level 3 with 40 HP.
        while (Level < 10 && Xp >= XpForLevel[Level])
        {
            ApplyLevel(Level + 1);
            Hp = MaxHp;
            gained++;
        }
        return gained;
    }

    /// <summary>
    /// A null key or a key never seen reads as 0.
    /// </summary>
    public int AffectionOf(string key) => key != null && Affection.TryGetValue(key, out var v) ? v : 0;

    public void AddAffection(string key, int amount)
    {
        if (string.IsNullOrEmpty(key)) return;
        // Empty keys are ignored, and the stored value stays within 0..100.
        Affection[key] = Mathf.Clamp(AffectionOf(key) + amount, 0, 100);
    }

    /// <summary>
    /// BubbleShownAt is stamped only when the bubble changes, not when the same one is set again.
    /// </summary>
    public void SetBubbleLocal(byte b) { if (b != Bubble) { Bubble = b; BubbleShownAt = Time.unscaledTime; } }
    /// <summary>When his current speech turned on, so it can be held long enough to read.</summary>
    public float BubbleShownAt;

    /// <summary>Materials and their original colours, cached on the first flash.</summary>
    private readonly List<KeyValuePair<Material, Color>> flashMats = new();
    public Dictionary<Transform, Quaternion> BoneRest;
    private float flashUntil;

    public void UpdateHoverTip()
    {
        if (TouchTrigger == null) return;
        // The trigger is switched off while anyone carries him and back on once he is free.
        bool free = CarriedBy == NoCarrier;
        if (TouchTrigger.gameObject.activeSelf != free) TouchTrigger.gameObject.SetActive(free);
        if (!free) return;
        // While he is free, a fainted pet offers pick-up, a resting one offers take-along for
        // today, and otherwise petting.
        string tip = Fainted && CarriedBy == LocalClient ? CozyPetPlugin.T("내려놓기 : [G]", "Put down : [G]")
            : Fainted && CarriedBy != NoCarrier ? CozyPetPlugin.T("다른 사람이 안고 있어요", "Someone is carrying it")
            : Fainted ? CozyPetPlugin.T("안아 들기 : [E]", "Pick up : [E]")
            : Resting ? CozyPetPlugin.T("오늘 데려가기 : [E]", "Take along today : [E]")
            : CozyPetPlugin.T("쓰다듬기 : [E]", "Pet : [E]");
        // Assigns only on change, so an unchanged tip is not written every call.
        if (TouchTrigger.hoverTip != tip) TouchTrigger.hoverTip = tip;
    }

    public static Pet Create(int id, PetSpecies species, ulong owner, Vector3 pos, float yaw, Transform parent, bool host)
    {
        var pet = new Pet { Id = id, Species = species, Owner = owner, Leader = owner };
        // The configured scale is clamped to 0.3..3 and then sizes the agent, the model and every
        // collider below.
        pet.Scale = Mathf.Clamp(species == PetSpecies.Dog ? CozyPetPlugin.DogScale.Value : CozyPetPlugin.CatScale.Value, 0.3f, 3f);
        pet.Go = new GameObject("CozyPet_" + species + "_" + id);
        // The root stays inactive until every child and component is added, and is activated just
        // before returning.
        pet.Go.SetActive(false);
        pet.Go.transform.SetParent(parent, false);
        pet.Go.transform.position = pos;
        pet.Go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        pet.NetPos = pos;
        pet.NetYaw = yaw;
        if (host)
        {
            var agent = pet.Go.AddComponent<NavMeshAgent>();
            // The agent starts disabled. Non-host machines never get one, so Agent stays null
            // there.
            agent.enabled = false;
            agent.radius = 0.22f * pet.Scale;
            agent.height = 0.6f * pet.Scale;
            agent.baseOffset = 0f;
            agent.acceleration = 24f;
            agent.angularSpeed = 540f;
            agent.stoppingDistance = 0.4f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.avoidancePriority = 70;
            pet.Agent = agent;
        }
        // A failed model load is only logged. The pet still gets scan, touch and hitbox with Model
        // null, and UpdateVisual and Flash return early in that case.
        try
        {
            string path = Path.Combine(CozyPetPlugin.Folder, species == PetSpecies.Dog ? PetAssets.DogFile : PetAssets.CatFile);
            pet.Model = GlbScene.Open(path);
            pet.Model.Root.transform.SetParent(pet.Go.transform, false);
            // The model is turned 180° about Y relative to the root, so the root's rotation from
            // yaw is not the model's.
            pet.Model.Root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            pet.Model.Root.transform.localScale = Vector3.one * pet.Scale;
            pet.Model.Animate("Idle", 0f, true);
            pet.Mouth = pet.Model.Find("MouthSocket");
        }
        catch (Exception e)
        {
            CozyPetPlugin.Log.LogError("[CozyPet] Could not load pet model: " + e);
        }
        pet.AddScanNode();
        pet.AddTouch();
        pet.AddHitbox();
        pet.Go.SetActive(true);
        return pet;
    }

    private void AddTouch()
    {
        try
        {
            var go = new GameObject("PetTouch");
            go.transform.SetParent(Go.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.32f * Scale, 0.02f * Scale);
            int layer = LayerMask.NameToLayer("InteractableObject");
            if (layer >= 0) go.layer = layer;
            // Assigning a tag that the project does not define throws, and that failure is ignored
            // here.
            try { go.tag = "InteractTrigger"; } catch { }
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.42f, 0.55f, 0.75f) * Scale;
            var trigger = go.AddComponent<InteractTrigger>();
            // a trigger added at runtime has no events yet, and the game invokes them without checking
            foreach (var field in typeof(InteractTrigger).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Only UnityEvent fields that are still null get a new instance from their
                // parameterless constructor; a type that cannot be built that way is skipped.
                if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType) && field.GetValue(trigger) == null)
                {
                    try { field.SetValue(trigger, Activator.CreateInstance(field.FieldType)); } catch { }
                }
            }
            trigger.hoverTip = CozyPetPlugin.T("쓰다듬기 : [E]", "Pet : [E]");
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            trigger.interactCooldown = false;
            // The icon is static, so it is borrowed once from the first other trigger that has one
            // and shared by every pet. If none is found, the search runs again for the next pet.
            if (hoverIcon == null)
            {
                foreach (var other in Object.FindObjectsOfType<InteractTrigger>())
                {
                    if (other != null && other != trigger && other.hoverIcon != null)
                    {
                        hoverIcon = other.hoverIcon;
                        break;
                    }
                }
            }
            trigger.hoverIcon = hoverIcon;
            // Routes the interaction to the static Touched hook with this pet; when nothing is
            // attached, the interaction does nothing.
            trigger.onInteract.AddListener(_ => Touched?.Invoke(this));
            TouchTrigger = trigger;
        }
        catch (Exception e)
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Pet touch setup failed: " + e.Message);
        }
    }

    private void AddHitbox()
    {
        try
        {
            var go = new GameObject("PetHitbox");
            go.transform.SetParent(Go.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.3f * Scale, 0f);
            int layer = LayerMask.NameToLayer("Enemies");
            if (layer >= 0) go.layer = layer;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.4f, 0.5f, 0.75f) * Scale;
            // The PetHitbox component on this collider receives the hits and links them back to
            // this pet.
            go.AddComponent<PetHitbox>().Pet = this;
        }
        catch (Exception e)
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Pet hitbox setup failed: " + e.Message);
        }
    }

    private void AddScanNode()
    {
        try
        {
            var go = new GameObject("ScanNode");
            go.transform.SetParent(Go.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.4f * Scale, 0f);
            int layer = LayerMask.NameToLayer("ScanNode");
            if (layer >= 0) go.layer = layer;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.6f, 0.7f, 0.9f) * Scale;
            Scan = go.AddComponent<ScanNodeProperties>();
            Scan.nodeType = 0;
            Scan.minRange = 1;
            Scan.maxRange = 20;
            Scan.requiresLineOfSight = true;
            Scan.creatureScanID = -1;
            RefreshScan(true);
        }
        catch (Exception e)
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Scan node failed: " + e.Message);
        }
    }

    public void RefreshScan(bool force = false)
    {
        // Without force, runs at most once per second of game time. Create forces the first fill
        // so the node has text at once.
        if (Scan == null || (!force && Time.time < nextScanRefresh)) return;
        nextScanRefresh = Time.time + 1f;
        string kind = Species == PetSpecies.Dog ? CozyPetPlugin.T("강아지", "Dog") : CozyPetPlugin.T("고양이", "Cat");
        Scan.headerText = string.IsNullOrEmpty(Name) ? kind : Name + " (" + kind + ")";
        string owner = PetWorld.PlayerName(Owner);
        string state = Command switch
        {
            PetCommand.Stay => CozyPetPlugin.T("기다리는 중", "Waiting"),
            PetCommand.Fetch => CozyPetPlugin.T("주워오는 중", "Fetching"),
            PetCommand.Collect => CozyPetPlugin.T("모으는 중", "Collecting"),
            _ => CozyPetPlugin.T("따라가는 중", "Following"),
        };
        string carrying = Carried != null && Carried.itemProperties != null
            ? CozyPetPlugin.T(" · 물고 있음: ", " · Carrying: ") + Carried.itemProperties.itemName
            : "";
        // Hearts are LocalAffection / 20 in integer division, so 0..100 shows 0..5 and 59 shows 2.
        // Hunger is shown as a rounded percent.
        Scan.subText = CozyPetPlugin.T("주인: ", "Owner: ") + owner + " · Lv." + Level + " · ♥" + (LocalAffection / 20)
            + CozyPetPlugin.T(" · 밥 ", " · Food ") + Mathf.RoundToInt(Hunger) + "% · " + state + carrying;
    }

    public void UpdateVisual(float dt)
    {
        if (Model == null) return;
        string clip = Clip;
        float rate = 1f;
        // Pick-up and put-down play 1.2x, or 1.6x at level 10.
        if (clip == "PickUp" || clip == "PutDown") rate = Level >= 10 ? 1.6f : 1.2f;
        // Walk clips match the playback rate to movement: at scale 1 and speed 1.8 the rate is 1.8
        // / 0.9 = 2, clamped to 0.6..3. Run clips use 2.6 instead of 0.9 and clamp to 0.7..3.5.
        if (clip == "Walk" || clip == "CarryWalk") rate = Mathf.Clamp(Speed / (0.9f * Scale), 0.6f, 3f);
        else if (clip == "Run" || clip == "CarryRun" || clip == "ScaredFlee") rate = Mathf.Clamp(Speed / (2.6f * Scale), 0.7f, 3.5f);
        // AnimTime builds up scaled time and is reset to 0 by SetAnim when the clip changes.
        AnimTime += dt * rate;
        Model.Animate(clip, AnimTime, PetAssets.Loops(clip));
        FlashTick();
        RefreshScan();
    }

    /// <summary>Flicker red over whatever he is showing now, instead of swapping the clip.</summary>
    public void Flash(float seconds)
    {
        if (Model == null || Model.Renderers == null) return;
        // Original colours are captured once, on the first flash, from every material that has
        // _BaseColor.
        if (flashMats.Count == 0)
        {
            foreach (var r in Model.Renderers)
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m != null && m.HasProperty("_BaseColor"))
                        flashMats.Add(new KeyValuePair<Material, Color>(m, m.GetColor("_BaseColor")));
                }
            }
        }
        // Tints only when no flash is running; a call during a flash just pushes the end time
        // later, so the saved originals are never red.
        if (Time.time >= flashUntil)
        {
            foreach (var kv in flashMats)
                kv.Key.SetColor("_BaseColor", new Color(1f, 0.35f, 0.35f, kv.Value.a));
        }
        flashUntil = Time.time + seconds;
    }

    private void FlashTick()
    {
        // Restores the original colours once, right after the flash ends, and then sets flashUntil
        // to 0 so later frames skip the loop.
        if (flashUntil <= 0f || Time.time < flashUntil) return;
        flashUntil = 0f;
        foreach (var kv in flashMats)
        {
            if (kv.Key != null) kv.Key.SetColor("_BaseColor", kv.Value);
        }
    }

    public void SetAnim(string clip)
    {
        byte id = PetAssets.Id(clip);
        // Setting the same clip again does not restart it. An unknown name maps to Idle through
        // PetAssets.Id.
        if (id == Anim) return;
        Anim = id;
        AnimTime = 0f;
    }

    public void Destroy()
    {
        // Releases sounds and the marker, disposes the model, and destroys the root with all its
        // children.
        PetSounds.Forget(this);
        if (Marker != null) Object.Destroy(Marker);
        Model?.Dispose();
        if (Go != null) Object.Destroy(Go);
    }

    public int Xp;
    /// <summary>
    /// Derived from Anim each time it is read, so Anim is the only stored animation state.
    /// </summary>
    public string Clip => PetAssets.Name(Anim);
}

internal sealed class PetHitbox : MonoBehaviour, IHittable
{
    public Pet? Pet;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // Hits that come from no player are declined by returning false.
        if (Pet == null || playerWhoHit == null) return false;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Only hits made by this machine's own player are reported, with their force. Any hit from
        // a player returns true, even if it was not reported.
        if (local != null && playerWhoHit == local) PetWorld.Active?.ReportHit(Pet, force);
        return true;
    }
}
