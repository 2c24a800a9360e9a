/*
 * Keeps a dictionary of pets keyed by id and drives them from a once-per-frame Tick that binds
 * named network messages while a session is listening and tears everything down when it stops. On
 * the host each pet is simulated, overlapping pets are pushed apart, and every 0.1 s all pets are
 * packed into one state message sent to every other client. Clients do not simulate; ReceiveState
 * creates, updates or removes pets so their set matches the host's snapshot. Player actions funnel
 * through SendRequest, which the host handles directly and a client sends to the server, while
 * notices and item drops flow from host to clients. Each writer and its matching reader must keep
 * the same field order.
 */
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace CozyPet;

// The shared world: the host runs every pet and mirrors it to the other players.
internal sealed partial class PetWorld : MonoBehaviour
{
    private void Awake()
    {
        // Active is the instance Ensure checks; OnDestroy clears it only if it still points here,
        // so destroying an older world cannot unset a newer one.
        Active = this;
        HookCameras();
        // Touching a pet greets it; a fainted pet is picked up instead.
        Pet.Touched = pet =>
        {
            PlayerControllerB local = LocalPlayer;
            if (pet == null || local == null)
                return;
            // A fainted pet produces a pickup request only when its CarriedBy holds Pet.NoCarrier
            // and CanPickUpPet allows it; otherwise the touch sends nothing.
            if (pet.Fainted)
            {
                if (pet.CarriedBy == Pet.NoCarrier && CanPickUpPet())
                    SendRequest(Req.Carry, petId: pet.Id);
            }
            else if (pet.Resting)
                SendRequest(Req.Claim, petId: pet.Id);
            else
                SendRequest(Req.Touch, petId: pet.Id);
        };
    }

    private void OnDestroy()
    {
        // Unsubscribing sits in its own try so a failure here cannot stop the rest of teardown.
        try { RenderPipelineManager.beginCameraRendering -= OnBeginCamera; } catch { }
        if (Active == this)
            Active = null;
        if (NamingOpen)
            CloseNaming(false);
        // Unbind comes before ClearAll, so the message handlers are gone before the pets they
        // would update are destroyed.
        Unbind();
        ClearAll();
    }

    private void Update()
    {
        // OnGUI only while the pose screen is open.
        useGUILayout = PoseOpen;
        // The stopwatch times only Tick. Every 30 s of unscaled time one line is logged, if there
        // are pets, and the counters always reset. Because the window is 30 s, frames / 30 is the
        // frame rate; for example 1800 frames logs 60.
        perfWatch.Restart();
        Tick();
        double ms = perfWatch.Elapsed.TotalMilliseconds;
        perfTick += ms; if (ms > perfTickMax) perfTickMax = ms;
        perfFrames++;
        if (Time.unscaledTime >= perfNext)
        {
            if (perfFrames > 0 && pets.Count > 0)
                CozyPetPlugin.Log.LogInfo("[CozyPet] Perf (30 s, " + pets.Count + " pets): CozyPet update avg " + (perfTick / perfFrames).ToString("0.00")
                    + " ms (max " + perfTickMax.ToString("0.0") + "), UI avg " + (perfGui / perfFrames).ToString("0.00")
                    + " ms (max " + perfGuiMax.ToString("0.0") + "), game fps avg " + (perfFrames / 30f).ToString("0") + ".");
            perfNext = Time.unscaledTime + 30f;
            perfTick = perfTickMax = perfGui = perfGuiMax = 0;
            perfFrames = 0;
        }
    }

    /// <summary>
    /// Runs on the host after HostThink. Pairs are skipped when either pet rests or their heights
    /// differ by more than 1.2. Pets closer than 0.55 horizontally each move half the overlap in
    /// opposite directions, capped at 2.5·dt per frame. Example: a gap of 0.35 gives an overlap of
    /// 0.2, or 0.1 each; at 60 fps the cap is about 0.042, so each moves 0.042 this frame and the
    /// rest on later frames.
    /// </summary>
    private void SeparatePets(float dt)
    {
        // sepList is reused across frames and refilled with only those pets that still have a
        // GameObject.
        sepList.Clear();
        foreach (Pet p in pets.Values)
            if (p != null && p.Go != null)
                sepList.Add(p);
        for (int i = 0; i < sepList.Count; i++)
            for (int j = i + 1; j < sepList.Count; j++)
            {
                if (sepList[i].Resting || sepList[j].Resting)
                    continue;
                Transform a = sepList[i].Go.transform, b = sepList[j].Go.transform;
                Vector3 d = b.position - a.position;
                if (Mathf.Abs(d.y) > 1.2f)
                    continue;
                d.y = 0;
                const float minGap = 0.55f;
                float mag = d.magnitude;
                if (mag >= minGap)
                    continue;
                // Pets at the same spot get a yaw made from their indices so the pair still
                // splits; for example i=0, j=1 gives 31 degrees.
                Vector3 dir = mag > 0.001f ? d / mag
                    : Quaternion.Euler(0, ((i * 97 + j * 31) % 360), 0) * Vector3.forward;
                float push = Mathf.Min((minGap - mag) * 0.5f, 2.5f * dt);
                a.position -= dir * push;
                b.position += dir * push;
            }
    }

    internal static void Ensure()
    {
        // nextEnsure is set before the attempt, so a failing creation is retried at most every 2 s
        // rather than every frame.
        if (Active != null || Time.unscaledTime < nextEnsure)
            return;
        nextEnsure = Time.unscaledTime + 2f;
        try
        {
            GameObject go = new GameObject("CozyPet_World");
            // DontDestroyOnLoad keeps the world across scene loads; Awake then sets Active.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PetWorld>();
        }
        catch (Exception e) { CozyPetPlugin.Log.LogError("[CozyPet] World creation failed: " + e); }
    }

    internal void Tick()
    {
        // Tick is internal and can be called more than once a frame; this guard turns the later
        // calls into no-ops.
        if (lastFrame == Time.frameCount)
            return;
        lastFrame = Time.frameCount;
        NetworkManager nm = NetworkManager.Singleton;
        // With no listening session, the per-session markers are reset, pets are destroyed, menus
        // close and handlers unbind, so the next session starts from scratch.
        if (nm == null || !nm.IsListening)
        {
            loadedSlot = null;
            freshCheckedSlot = null;
            freshCheckAt = -1;
            wasLeaving = false;
            if (pets.Count > 0)
                ClearAll();
            MenuOpen = false;
            if (NamingOpen)
                CloseNaming(false);
            Unbind();
            return;
        }
        // Called every frame; Bind returns at once while the same NetworkManager stays bound.
        Bind();

        float dt = Time.deltaTime;
        Pet.LocalClient = nm.LocalClientId;
        HandleInput();
        UpdateCarryWeight();

        // Host order matters: pets think first, lost pets are removed, separation then adjusts the
        // final positions, and a snapshot goes out at most every 0.1 s, about ten a second.
        if (IsHost)
        {
            HostLoadAndDay();
            SaveCheckTick();
            UpdateSurvivorLatch();
            foreach (Pet p in pets.Values)
                HostThink(p, dt);
            RemoveLostPets();
            SeparatePets(dt);
            SelfTestTick();
            CushionSyncTick();
            if (Time.unscaledTime >= nextSend)
            {
                nextSend = Time.unscaledTime + 0.1f;
                SendState();
            }
        }
        else
        {
            // Clients only follow the NetPos and NetYaw stored by ReceiveState.
            foreach (Pet p in pets.Values)
                ClientFollow(p, dt);
        }

        // Runs on both sides. A carried pet is forced into its species' carry clip every frame,
        // overriding whatever animation the state gave it.
        foreach (Pet p in pets.Values)
        {
            p.UpdateHoverTip();
            if (p.CarriedBy != Pet.NoCarrier) p.SetAnim(CarryPoses.For(p.Species).ClipFor(p.Species));
            p.UpdateVisual(dt);
            PetSounds.Tick(p, dt);
            UpdateBowl(p);
            UpdateMarker(p);
        }
        // Drop-sound errors are logged only on frames divisible by 600, so a repeating failure
        // does not flood the log.
        try { TickDropSfx(); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) CozyPetPlugin.Log.LogWarning("[CozyPet] Drop sound: " + e.Message); }
    }


    // ---- networking ----

    private void Bind()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Binding is keyed on the NetworkManager instance, so a new singleton causes an unbind and
        // a fresh registration of all seven handlers.
        if (nm == network && nm != null && nm.CustomMessagingManager != null)
            return;                 // already bound to this session
        Unbind();
        if (nm == null || nm.CustomMessagingManager == null)
            return;
        network = nm;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgState, ReceiveState);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgRequest, ReceiveRequest);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgTip, ReceiveTip);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgDrop, ReceiveDrop);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgFx, ReceiveFx);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgName, ReceiveName);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgCush, ReceiveCushions);
        CozyPetPlugin.Log.LogInfo("[CozyPet] Network bound. host=" + nm.IsServer);
    }

    private void Unbind()
    {
        if (network == null)
            return;
        // Each unregister has its own try so one failure does not leave the remaining handlers
        // registered.
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgState); } catch { }
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgRequest); } catch { }
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgTip); } catch { }
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgDrop); } catch { }
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgFx); } catch { }
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgName); } catch { }
        try { network.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgCush); } catch { }
        // Clearing network makes the next Bind register again and makes the send paths return
        // early.
        network = null;
    }


    // ---- wire format (explicit writer/reader) ----

    private void SendState()
    {
        if (network == null || network.CustomMessagingManager == null)
            return;
        Transform ship = Elevator;
        // 64 + 360 bytes per pet is the starting size. The write order below must match
        // ReceiveState field for field.
        using (FastBufferWriter w = new FastBufferWriter(64 + pets.Count * 360, Allocator.Temp))
        {
            w.WriteValueSafe((byte)pets.Count);
            foreach (Pet p in pets.Values)
            {
                // In-ship poses travel as ship-local so every client can place them on
                // its own ship.
                bool local = p.InShip && ship != null && p.Go.transform.parent == ship;
                Vector3 pos = local ? p.Go.transform.localPosition : p.Go.transform.position;
                float yaw = local ? p.Go.transform.localEulerAngles.y : p.Go.transform.eulerAngles.y;
                w.WriteValueSafe(p.Id);
                w.WriteValueSafe((byte)p.Species);
                w.WriteValueSafe(p.Owner);
                w.WriteValueSafe(p.Leader);
                w.WriteValueSafe(p.Name ?? "");
                w.WriteValueSafe(local);
                w.WriteValueSafe(pos.x); w.WriteValueSafe(pos.y); w.WriteValueSafe(pos.z);
                w.WriteValueSafe(yaw);
                w.WriteValueSafe(p.Speed);
                w.WriteValueSafe(p.Anim);
                w.WriteValueSafe(p.AnimTime);
                w.WriteValueSafe((byte)p.Command);
                w.WriteValueSafe((byte)p.Level);
                // The clamps fit values into their wire types: Xp into ushort, Hp and MaxHp into a
                // byte, and Hunger rounded up into 0..100, so 42.1 is sent as 43.
                w.WriteValueSafe((ushort)Mathf.Clamp(p.Xp, 0, 65535));
                w.WriteValueSafe((byte)Mathf.Clamp(p.Hp, 0, 255));
                w.WriteValueSafe((byte)Mathf.Clamp(p.MaxHp, 0, 255));
                w.WriteValueSafe(p.Bubble);
                w.WriteValueSafe((byte)Mathf.Clamp(Mathf.CeilToInt(p.Hunger), 0, 100));
                w.WriteValueSafe(p.Flags);
                WriteAffection(w, p);
                w.WriteValueSafe(p.Inside);
                w.WriteValueSafe(p.CarriedId);
                w.WriteValueSafe(p.HasPoint);
                w.WriteValueSafe(p.Point.x); w.WriteValueSafe(p.Point.y); w.WriteValueSafe(p.Point.z);
                w.WriteValueSafe(p.CarriedBy);
            }
            // UnreliableSequenced can drop a snapshot or discard a late one; the next snapshot 0.1
            // s later replaces it.
            foreach (ulong clientId in network.ConnectedClientsIds)
                if (clientId != network.LocalClientId)    // host keeps its own state
                    network.CustomMessagingManager.SendNamedMessage(MsgState, clientId, w, NetworkDelivery.UnreliableSequenced);
        }
    }

    // Per-player bond trailer on every state message: one entry per controlled player.
    private void WriteAffection(FastBufferWriter w, Pet p)
    {
        // Up to 16 controlled players each get a client id and a bond clamped to 0..100.
        StartOfRound round = StartOfRound.Instance;
        var list = new List<(ulong, byte)>();
        if (round != null && round.allPlayerScripts != null)
            foreach (PlayerControllerB pc in round.allPlayerScripts)
                if (pc != null && pc.isPlayerControlled && list.Count < 16)
                    list.Add((pc.actualClientId, (byte)Mathf.Clamp(p.AffectionOf(KeyOf(pc)), 0, 100)));
        w.WriteValueSafe((byte)list.Count);
        foreach ((ulong cid, byte bond) in list) { w.WriteValueSafe(cid); w.WriteValueSafe(bond); }
        // Host's own bond.
        PlayerControllerB me = LocalPlayer;
        // The host receives no state message of its own, so its local bond is set here while
        // writing.
        if (me != null) p.SetLocalAffection(p.AffectionOf(KeyOf(me)));
    }

    /// <summary>
    /// Every entry is read, so the reader moves past the whole trailer. Only the entry with the
    /// local client id is kept, and 0 is returned if none matches.
    /// </summary>
    int ReadAffection(FastBufferReader r)
    {
        r.ReadValueSafe(out byte count);
        int mine = 0;
        ulong me = network != null ? network.LocalClientId : ulong.MaxValue;
        for (int i = 0; i < count; i++)
        {
            r.ReadValueSafe(out ulong cid); r.ReadValueSafe(out byte bond);
            if (cid == me) mine = bond;
        }
        return mine;
    }

    private void ReceiveState(ulong sender, FastBufferReader r)
    {
        // Only snapshots from the server are applied, and the host ignores them.
        if (IsHost || sender != NetworkManager.ServerClientId)
            return;
        r.ReadValueSafe(out byte count);
        // seen collects every announced id for the removal pass at the end.
        HashSet<int> seen = new HashSet<int>();
        for (int i = 0; i < count; i++)
        {
            r.ReadValueSafe(out int id);
            r.ReadValueSafe(out byte species);
            r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out ulong leader);
            r.ReadValueSafe(out string pname);
            r.ReadValueSafe(out bool inShip);
            r.ReadValueSafe(out float x);
            r.ReadValueSafe(out float y);
            r.ReadValueSafe(out float z);
            r.ReadValueSafe(out float yaw);
            r.ReadValueSafe(out float speed);
            r.ReadValueSafe(out byte anim);
            r.ReadValueSafe(out float animTime);
            r.ReadValueSafe(out byte command);
            r.ReadValueSafe(out byte level);
            r.ReadValueSafe(out ushort xp);
            r.ReadValueSafe(out byte hp);
            r.ReadValueSafe(out byte maxHp);
            r.ReadValueSafe(out byte bubble);
            r.ReadValueSafe(out byte hunger);
            r.ReadValueSafe(out byte flags);
            int bond = ReadAffection(r);
            r.ReadValueSafe(out bool inside);
            r.ReadValueSafe(out ulong carriedId);
            r.ReadValueSafe(out bool hasPoint);
            r.ReadValueSafe(out float pointX);
            r.ReadValueSafe(out float pointY);
            r.ReadValueSafe(out float pointZ);
            r.ReadValueSafe(out ulong carriedBy);
            seen.Add(id);
            if (!pets.TryGetValue(id, out Pet p))
            {
                // In-ship poses arrive ship-local.
                Transform ship = Elevator;
                // A pet the client has not seen yet is spawned in world space, with ship-local
                // coordinates converted through the client's own ship.
                Vector3 spawn = inShip && ship != null ? ship.TransformPoint(new Vector3(x, y, z)) : new Vector3(x, y, z);
                p = Pet.Create(id, (PetSpecies)species, owner, spawn, yaw, transform, false);
                pets[id] = p;
            }
            p.Owner = owner;
            p.Leader = leader;
            // A changed name repaints the tag at once.
            if (p.Name != pname) { p.Name = pname; p.RefreshScan(true); }
            // NetPos and NetYaw are stored as received, so they are ship-local when NetInShip is
            // set; HasNet marks that a snapshot has arrived.
            p.NetInShip = inShip;
            p.NetPos = new Vector3(x, y, z);
            p.NetYaw = yaw;
            p.Speed = speed;
            p.HasNet = true;
            p.Command = (PetCommand)command;
            p.Level = level;
            p.Xp = xp;
            p.Hp = hp;
            p.MaxHp = maxHp;
            p.SetBubbleLocal(bubble);
            p.Hunger = hunger;
            p.Flags = flags;
            p.SetLocalAffection(bond);
            p.Inside = inside;
            p.HasPoint = hasPoint;
            p.Point = new Vector3(pointX, pointY, pointZ);
            p.CarriedBy = carriedBy;
            // A new clip takes the host's time; looping clips keep their own time,
            // one-shots snap only when they drift too far.
            if (p.Anim != anim)
            {
                p.Anim = anim;
                p.AnimTime = animTime;
            }
            else if (!PetAssets.Loops(p.Clip) && Mathf.Abs(p.AnimTime - animTime) > 0.4f)
                p.AnimTime = animTime;
            // The carried item is mirrored by its network id after the pet's fields are updated.
            MirrorCarry(p, carriedId);
        }
        // Anything no longer announced is gone (host despawned it).
        List<int> gone = new List<int>();
        // Ids are gathered first because removing from a Dictionary while enumerating its keys
        // would throw.
        foreach (int id in pets.Keys)
            if (!seen.Contains(id))
                gone.Add(id);
        foreach (int id in gone)
        {
            pets[id].Destroy();
            pets.Remove(id);
        }
    }

    /// <summary>
    /// Returns every pet, not only the local player's, sorted by id. The list is empty until the
    /// local player and the network exist.
    /// </summary>
    internal List<Pet> AllPetsList()
    {
        List<Pet> l = new List<Pet>();
        PlayerControllerB me = LocalPlayer;     // empty until the local player spawns
        if (me == null || network == null)
            return l;
        foreach (Pet p in pets.Values)
            if (p != null)
                l.Add(p);
        // Both sides hold the same ids, so sorting by id gives the same numbering on host and
        // clients.
        l.Sort((a, b) => a.Id.CompareTo(b.Id));     // stable Pet 1..N across sides
        return l;
    }
    // ---- client -> host requests ----

    internal void RequestRelease(Pet p)
    {
        if (p != null)
            SendRequest(Req.Release, petId: p.Id);
    }


    /// <summary>
    /// By default the target point is 1.6 ahead of the player and the yaw faces back toward the
    /// player. With no local player they are the origin and 0.
    /// </summary>
    private void SendRequest(Req kind, byte arg = 0, int petId = 0, Vector3? at = null)
    {
        PlayerControllerB local = LocalPlayer;
        Vector3 pos = at ?? (local != null ? local.transform.position + local.transform.forward * 1.6f : Vector3.zero);
        float yaw = local != null ? local.transform.eulerAngles.y + 180f : 0f;
        // Fetching aims at what the player looks at, not the point in front of the feet.
        if (kind == Req.Command && arg == (byte)PetCommand.GetItem && local != null)
            pos = LookPoint(local);
        // The host skips the network and handles the request under its own client id.
        if (IsHost)
        {
            HandleRequest(network.LocalClientId, kind, arg, pos, yaw, petId);
            return;
        }
        if (network == null || network.CustomMessagingManager == null)
            return;
        // The message is two bytes, four floats and an int, 22 bytes in all, read back in the same
        // order by ReceiveRequest.
        using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
        {
            w.WriteValueSafe((byte)kind);
            w.WriteValueSafe(arg);
            w.WriteValueSafe(pos.x); w.WriteValueSafe(pos.y); w.WriteValueSafe(pos.z);
            w.WriteValueSafe(yaw);
            w.WriteValueSafe(petId);
            // Reliable delivery, since a lost request would be a lost player action.
            network.CustomMessagingManager.SendNamedMessage(MsgRequest, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }
    }

    private void ReceiveRequest(ulong sender, FastBufferReader r)
    {
        // The sender id comes from the transport and goes to HandleRequest as the requesting
        // player.
        if (!IsHost)
            return;
        r.ReadValueSafe(out byte kind);
        r.ReadValueSafe(out byte arg);
        r.ReadValueSafe(out float px);
        r.ReadValueSafe(out float py);
        r.ReadValueSafe(out float pz);
        r.ReadValueSafe(out float yaw);
        r.ReadValueSafe(out int petId);
        HandleRequest(sender, (Req)kind, arg, new Vector3(px, py, pz), yaw, petId);
    }

    // Per-client notice; the host's own shows without a round trip.
    private void SendTip(ulong to, Tip tip, byte arg = 0, Pet pet = null)
    {
        if (network == null)
            return;
        // Without a pet, species is 255 and the name is empty.
        byte species = pet != null ? (byte)pet.Species : (byte)255;
        string pname = pet != null ? pet.DisplayName : "";
        if (to == network.LocalClientId)
        {
            ShowTip(tip, arg, species, pname);
            return;
        }
        using (FastBufferWriter w = new FastBufferWriter(128, Allocator.Temp))
        {
            // The field order must match ReceiveTip.
            w.WriteValueSafe((byte)tip);
            w.WriteValueSafe(arg);
            w.WriteValueSafe(species);
            w.WriteValueSafe(pname);
            network.CustomMessagingManager.SendNamedMessage(MsgTip, to, w, NetworkDelivery.Reliable);
        }
    }

    private void ReceiveTip(ulong sender, FastBufferReader r)
    {
        // Only tips sent by the server are shown.
        if (sender != NetworkManager.ServerClientId)
            return;
        r.ReadValueSafe(out byte tip);
        r.ReadValueSafe(out byte arg);
        r.ReadValueSafe(out byte species);
        r.ReadValueSafe(out string pname);
        ShowTip((Tip)tip, arg, species, pname);
    }

    // ---- drops: the item's network id travels with the event and every side
    // places the item itself. ----

    private void BroadcastDrop(Pet p, GrabbableObject item, Vector3 floor, bool inShip)
    {
        if (item == null)
            return;
        // The id is read before DropLocal runs.
        ulong itemId = item.NetworkObjectId;
        // The host places the item itself first; each client then places it from the same id and
        // floor point.
        DropLocal(p, item, floor, inShip);
        if (network == null || network.CustomMessagingManager == null)
            return;
        using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
        {
            w.WriteValueSafe(p.Id);
            w.WriteValueSafe(itemId);
            w.WriteValueSafe(floor.x); w.WriteValueSafe(floor.y); w.WriteValueSafe(floor.z);
            w.WriteValueSafe(inShip);
            foreach (ulong clientId in network.ConnectedClientsIds)
                if (clientId != network.LocalClientId)
                    network.CustomMessagingManager.SendNamedMessage(MsgDrop, clientId, w, NetworkDelivery.ReliableSequenced);
        }
    }
}
