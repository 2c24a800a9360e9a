/*
 * Runs the per-pet steps for resting, cushion healing, adoption and owner handover, plus
 * host-to-client cushion placement sync, a generated food bowl shown while eating, and closed-door
 * checks against NavMesh obstacles. RestOnCushion moves a resting pet to a slot on its cushion,
 * CushionHeal then adds hit points while it lies there, and ClaimPet ends that rest when a player
 * takes the pet. On the host, CushionSyncTick writes every live cushion's ship-relative pose into
 * one named message each second; on a client, ReceiveCushions matches the entries by kind and
 * snaps the local cushion into place. ObstaclesOf keeps a per-door cache of obstacle arrays that
 * ClosedDoorObstacleAt and NearDoorReport share, and the guardLogged and cushSyncLogged sets keep
 * one-time log lines from repeating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace CozyPet
{
    //  The world simulation. Drives every pet.
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns the speed the pet moves at this frame: the reduced walk speed while BedWalk is
        /// on and the pet is still more than 0.12 units away on the flat, otherwise 0 once it is
        /// lying or easing into place.
        /// </summary>
        private float RestOnCushion(Pet p, float dt)
        {
            PetCushionFurniture c = p.RestCushion;
            // When the stored cushion no longer passes CushionUsable, CushionFor supplies another,
            // and it is stored on the pet so later frames reuse it.
            if (!CushionUsable(c))
            {
                c = p.RestCushion = CushionFor(p);
            }
            // With no cushion to be found, the rest is cancelled and the pet goes back to Follow;
            // the 0 return means it makes no movement this frame.
            if (c == null)
            {
                p.Resting = false;
                p.BedWalk = false;
                p.Command = PetCommand.Follow;
                MarkDirty(true);
                nextSend = 0f;
                CozyPetPlugin.Log.LogInfo($"[CozyPet] Pet #{p.Id} lost its cushion and woke up.");
                return 0f;
            }

            //  The whole body group is under the eleveator which moves up and down. The pet has to be parented to it, otherwise a
            //  descending floor carries the cushion (which moves with it) and the pet stays at the top.
            Transform el = Elevator;
            if (el != null && p.Go.transform.parent != el)
            {
                // Passing true keeps the pet's current world pose, so reparenting does not make it
                // jump.
                p.Go.transform.SetParent(el, true);
            }

            // Each pet that comes earlier in pets.Values and rests on the same cushion pushes this
            // pet one slot sideways. For example, with two earlier sharers the rank is 2 and the
            // pet lies 2 × 0.25 along the cushion's right axis. The slots therefore follow
            // the order of pets.Values.
            int rank = 0;
            foreach (Pet other in pets.Values)
            {
                if (other == p)
                {
                    break;
                }
                if (other.Resting && other.RestCushion == c)
                {
                    rank++;
                }
            }
            Vector3 restPos = c.Top + c.transform.right * (rank * 0.25f);

            Transform tr = p.Go.transform;

            //  The first part of the rest is a short walk over to the cushion. While it goes, its own speed,
            //  its own clip and its own body height, and it doesn't settle until it's really there.
            if (p.BedWalk)
            {
                Vector3 at = tr.position;
                Vector3 to = restPos - at;
                to.y = 0f;
                // Height is zeroed before measuring, so a difference between the floor and the
                // cushion top does not keep the pet from arriving.
                float d = to.magnitude;
                if (d <= 0.12f)
                {
                    p.BedWalk = false;
                    MarkDirty(true);
                    nextSend = 0f;
                    CozyPetPlugin.Log.LogInfo($"[CozyPet] Pet #{p.Id} reached its {c.Kind} and lies down.");
                }
                else
                {
                    // The walk runs at 55% of the configured speed, so a WalkSpeed of 2 gives 1.1
                    // units per second. Mathf.Min on the step keeps the last frame from
                    // overshooting the slot.
                    float walk = CozyPetPlugin.WalkSpeed.Value * 0.55f;
                    Vector3 dir = to / d;
                    Vector3 step = at + dir * Mathf.Min(d, walk * dt);
                    // Height moves at most 1.5 units per second: toward the cushion top once the
                    // pet is within 0.45 of its slot, and otherwise to 0.02 above the
                    // cushion's origin, so the pet does not climb until it is close.
                    step.y = Mathf.MoveTowards(at.y,
                        d < 0.45f ? restPos.y : c.transform.position.y + 0.02f,
                        1.5f * dt);
                    tr.position = step;
                    // The factor 1 - exp(-k·dt) makes turning independent of frame rate; with k =
                    // 10 at dt = 0.016, about 15% of the remaining angle closes each frame.
                    tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.LookRotation(dir, Vector3.up),
                        1f - Mathf.Exp(-10f * dt));
                    return walk;
                }
            }

            // Once the pet has arrived it eases onto the slot with k = 12 (about 17.5% of the gap
            // per frame at dt = 0.016) and turns to face against the cushion's forward axis with k
            // = 6 (about 9%).
            tr.position = Vector3.Lerp(tr.position, restPos, 1f - Mathf.Exp(-12f * dt));
            Quaternion face = Quaternion.LookRotation(-c.transform.forward, Vector3.up);
            tr.rotation = Quaternion.Slerp(tr.rotation, face, 1f - Mathf.Exp(-6f * dt));
            return 0f;
        }

        /// <summary>
        /// Heals one hit point per second, but only while the pet actually lies on a cushion (not
        /// during the walk there) and is below MaxHp. NextRegen spaces the gains, so a pet at 7/10
        /// is full after three more ticks.
        /// </summary>
        private void CushionHeal(Pet p)
        {
            if (!p.Resting || p.BedWalk || p.RestCushion == null || p.Hp >= p.MaxHp || Time.time < p.NextRegen)
            {
                return;
            }
            p.NextRegen = Time.time + 1f;
            p.Hp = Mathf.Min(p.MaxHp, p.Hp + 1);
            MarkDirty(false);
            if (p.Hp == p.MaxHp)
            {
                CozyPetPlugin.Log.LogInfo($"[CozyPet] Pet #{p.Id} is fully healed on its cushion.");
            }
        }

        /// <summary>
        /// Only a resting pet can be claimed. A fainted one stays where it is and the sender gets
        /// the NeedCushion tip, and a sender that resolves to no player is ignored.
        /// </summary>
        private void ClaimPet(Pet p, ulong sender)
        {
            if (!p.Resting)
            {
                return;
            }
            if (p.Fainted)
            {
                SendTip(sender, Tip.NeedCushion, 0, p);
                return;
            }
            PlayerControllerB claimer = PlayerById(sender);
            if (claimer == null)
            {
                return;
            }
            // The rest state is cleared and owner, owner key and leader all become the claimer, so
            // the pet follows that player from now on. The Happy clip is forced for 2 seconds
            // while the heart bubble shows for 2.5.
            p.Resting = false;
            p.BedWalk = false;
            p.RestCushion = null;
            p.Owner = sender;
            p.OwnerKey = KeyOf(claimer);
            p.Leader = sender;
            p.Command = PetCommand.Follow;
            p.ForcedClip = "Happy";
            p.ForcedUntil = Time.time + 2f;
            p.Anim = byte.MaxValue;
            p.SetAnim("Happy");
            SetBubble(p, PetBubble.Heart, 2.5f);
            MarkDirty(true);
            p.RefreshScan(true);
            nextSend = 0f;
            CozyPetPlugin.Log.LogInfo($"[CozyPet] Pet #{p.Id} was taken along by client {sender} (HP {p.Hp}/{p.MaxHp}).");
            SendTip(sender, Tip.Claimed, 0, p);
        }

        /// <summary>
        /// Hands the pet to FavoriteAlive's pick when its owner is dead. Nothing changes before
        /// landing, during the ship phase, while the owner is alive, or when there is no other
        /// candidate.
        /// </summary>
        private void TransferIfOwnerDied(Pet p)
        {
            //  Only once the day has started.
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !sor.shipHasLanded || sor.inShipPhase)
            {
                return;
            }

            PlayerControllerB owner = PlayerById(p.Owner);
            if (owner == null || !owner.isPlayerDead)
            {
                return;
            }
            PlayerControllerB heir = FavoriteAlive(p);
            if (heir == null || heir == owner)
            {
                return;
            }

            p.Owner = heir.actualClientId;
            p.OwnerKey = KeyOf(heir);
            p.Leader = heir.actualClientId;
            // A Stay order becomes Follow for the new owner only when the pet is neither fainted
            // nor resting; fainted or resting pets keep their command.
            if (p.Command == PetCommand.Stay && !p.Fainted && !p.Resting)
            {
                p.Command = PetCommand.Follow;
            }
            MarkDirty(true);
            p.RefreshScan(true);
            nextSend = 0f;
            CozyPetPlugin.Log.LogInfo($"[CozyPet] Owner of pet #{p.Id} died; new owner is client {heir.actualClientId}.");
            SendTip(heir.actualClientId, Tip.NewOwner, 0, p);
        }

        /// <summary>
        /// Maps affection to a chance in three bands: below 20 gives 0.5, 20 to 39 gives
        /// 0.25, and 40 or more gives 0. For example, 10 gives 0.5, 30 gives 0.25 and
        /// 45 gives 0.
        /// </summary>
        internal static float CatIgnoreChance(int affection)
        {
            if (affection < 20)
            {
                return 0.5f;
            }
            return affection >= 40 ? 0f : 0.25f;
        }

        //  Every live cushion furniture this game instance has, including ones nobody called Spawn() on.
        private static List<PetCushionFurniture> LiveCushionsAll()
        {
            //  A full FindObjectsOfTypeAll draws every loaded asset of the type. Once in a few seconds is plenty for a check that
            //  only runs the host once per second against a list that doesn't move.
            if (cushionListScan == null || Time.unscaledTime >= nextCushionListScan)
            {
                // The scanned array is refreshed at most every 5 seconds of unscaled time, so a
                // cushion created in between shows up only through PetCushionFurniture.All.
                nextCushionListScan = Time.unscaledTime + 5f;
                cushionListScan = Resources.FindObjectsOfTypeAll<PetCushionFurniture>();
            }
            List<PetCushionFurniture> found = new List<PetCushionFurniture>();
            foreach (PetCushionFurniture c in cushionListScan)
            {
                // FindObjectsOfTypeAll also returns prefab assets that live in no loaded scene;
                // scene.IsValid drops those, and Live drops the ones that are not in use.
                if (c != null && c.gameObject.scene.IsValid() && c.Live)
                {
                    found.Add(c);
                }
            }
            foreach (PetCushionFurniture c in PetCushionFurniture.All)
            {
                // The Contains check keeps a cushion listed once when it appears in both sources.
                if (c != null && !found.Contains(c) && c.gameObject.scene.IsValid() && c.Live)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        /// <summary>
        /// Runs on the host only. The legacy check every 3 seconds comes before the 1-second sync
        /// gate, so it also runs when the host plays alone. The sync itself is skipped without an
        /// elevator or with fewer than two connected clients.
        /// </summary>
        private void CushionSyncTick()
        {
            if (network == null || !IsHost || network.CustomMessagingManager == null)
            {
                return;
            }
            if (Time.unscaledTime >= nextLegacyCheck)
            {
                nextLegacyCheck = Time.unscaledTime + 3f;
                RemoveLegacyCushions();
            }
            if (Time.unscaledTime < nextCushSync)
            {
                return;
            }
            nextCushSync = Time.unscaledTime + 1f;
            Transform elevator = Elevator;
            if (elevator == null || network.ConnectedClientsIds.Count < 2)
            {
                return;
            }
            //  Every cushion's pose relative to the ship, and whether it is out.
            List<PetCushionFurniture> sent = LiveCushionsAll();
            // Each entry takes 26 bytes (kind 1, position 12, Euler angles 12, flag 1) and the
            // count takes 1 more, so the 8 + 40·n estimate leaves room. For example, 3 cushions
            // reserve 128 bytes and use 79.
            using (FastBufferWriter w = new FastBufferWriter(8 + sent.Count * 40, Unity.Collections.Allocator.Temp))
            {
                // The count goes out as a single byte, which is what ReceiveCushions reads first,
                // so it can carry values from 0 to 255.
                byte n = (byte)sent.Count;
                w.WriteValueSafe(in n);
                foreach (PetCushionFurniture c in sent)
                {
                    n = (byte)c.Kind;
                    w.WriteValueSafe(in n);
                    // Position and rotation are stored relative to the elevator, so they do not
                    // depend on where the ship sits in the world. The rotation goes out as the
                    // Euler angles of the relative rotation.
                    Vector3 loc = elevator.InverseTransformPoint(c.transform.position);
                    w.WriteValueSafe(in loc);
                    loc = (Quaternion.Inverse(elevator.rotation) * c.transform.rotation).eulerAngles;
                    w.WriteValueSafe(in loc);
                    // A cushion counts as placed only when it is active in the hierarchy and not
                    // stored.
                    bool placed = c.gameObject.activeInHierarchy && !c.Stored;
                    w.WriteValueSafe(in placed);
                }
                // The same writer is sent to every connected client except the host itself.
                foreach (ulong id in network.ConnectedClientsIds)
                {
                    if (id != network.LocalClientId)
                    {
                        network.CustomMessagingManager.SendNamedMessage(MsgCush, id, w, NetworkDelivery.Reliable);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on clients only and accepts data only from client id 0, which is the server's id in
        /// Netcode. The values are read back in exactly the order CushionSyncTick wrote them.
        /// </summary>
        private void ReceiveCushions(ulong sender, FastBufferReader r)
        {
            if (IsHost || sender != 0UL)
            {
                return;
            }
            try
            {
                r.ReadValueSafe(out byte n);
                Transform elevator = Elevator;
                List<PetCushionFurniture> owned = LiveCushionsAll();
                for (int i = 0; i < n; i++)
                {
                    // All four values of an entry are read before any continue, so the reader
                    // stays aligned even when an entry is skipped.
                    r.ReadValueSafe(out byte kindRaw);
                    r.ReadValueSafe(out Vector3 loc);
                    r.ReadValueSafe(out Vector3 rot);
                    r.ReadValueSafe(out bool placed);
                    SupplyKind kind = (SupplyKind)kindRaw;

                    PetCushionFurniture c = null;
                    // Entries are matched by kind alone, to the first live local cushion of that
                    // kind.
                    foreach (PetCushionFurniture o in owned)
                    {
                        if (o.Kind == kind)
                        {
                            c = o;
                            break;
                        }
                    }
                    if (c == null)
                    {
                        // cushSyncLogged.Add returns true only the first time a kind is seen. This
                        // limits the warning to once per kind, and because the "matches" line
                        // below uses the same set, each kind logs at most one of the two.
                        if (cushSyncLogged.Add(kind))
                        {
                            CozyPetPlugin.Log.LogWarning(
                                $"[CozyPet] Cushion sync: the host has a {kind} but it was never spawned on this client.");
                        }
                        continue;
                    }
                    if (elevator == null)
                    {
                        continue;
                    }
                    // Entries that are not placed are skipped, so the host putting a cushion away
                    // does not hide the client's copy here.
                    if (!placed)
                    {
                        continue;
                    }
                    //  The host has this cushion out, so it is shown here as well.
                    if (!c.gameObject.activeSelf)
                    {
                        c.gameObject.SetActive(true);
                    }
                    // Passing true includes renderers on inactive children, so every part of the
                    // cushion becomes visible.
                    foreach (Renderer mr in c.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!mr.enabled)
                        {
                            mr.enabled = true;
                        }
                    }
                    Vector3 want = elevator.TransformPoint(loc);
                    Quaternion wantRot = elevator.rotation * Quaternion.Euler(rot);
                    float delta = Vector3.Distance(want, c.transform.position);
                    // The 0.05-unit and 2-degree tolerances keep small float differences from
                    // rewriting the pose on every one-second message.
                    if (delta > 0.05f || Quaternion.Angle(wantRot, c.transform.rotation) > 2f)
                    {
                        //  Record the host's own numbers as the ship offset rather than deriving them from the position.
                        PetFurniture.SetShipOffset(c, loc, rot);
                        c.transform.SetPositionAndRotation(want, wantRot);
                        // Only moves larger than 0.3 units are logged.
                        if (delta > 0.3f)
                        {
                            CozyPetPlugin.Log.LogInfo(
                                $"[CozyPet] Cushion sync moved {kind} by {delta:0.0}m to the host's spot.");
                        }
                    }
                    else if (cushSyncLogged.Add(kind))
                    {
                        CozyPetPlugin.Log.LogInfo($"[CozyPet] Cushion sync: {kind} matches the host.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any read failure, such as a message that is too short, abandons the rest of that
                // message.
                CozyPetPlugin.Log.LogWarning($"[CozyPet] Cushion sync failed: {e.Message}");
            }
        }

        //  Old auto-spawn items carried the furniture on the ship. Any of them left in the world is removed and exchanged for the
        //  piece it used to be, once: if the host already has one, the exchange stops at that.
        private void RemoveLegacyCushions()
        {
            // FindObjectsOfType only returns active objects. Items that are held or whose
            // NetworkObject is not spawned are left alone.
            foreach (PetSupplyItem item in UnityEngine.Object.FindObjectsOfType<PetSupplyItem>())
            {
                if (item == null)
                {
                    continue;
                }
                if ((item.Kind != SupplyKind.DogCushion && item.Kind != SupplyKind.CatCushion) ||
                    item.isHeld || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
                {
                    continue;
                }
                bool have = false;
                foreach (PetCushionFurniture c in LiveCushionsAll())
                {
                    if (c.Kind == item.Kind)
                    {
                        have = true;
                    }
                }
                // A free piece is requested only when no live cushion of that kind exists; the old
                // item is despawned in every case that reaches here.
                bool gave = !have && PetFurniture.GiveFree(item.Kind);
                CozyPetPlugin.Log.LogInfo($"[CozyPet] Removed an old {item.Kind} item at {item.transform.position:0.0}" +
                                          (gave ? "; the cushion furniture was given for free." :
                                           have ? " (the furniture is already in the ship)." : "."));
                try
                {
                    // Passing true also destroys the object. A failure is logged and the loop
                    // moves on to the next item.
                    item.NetworkObject.Despawn(true);
                }
                catch (Exception e)
                {
                    CozyPetPlugin.Log.LogWarning($"[CozyPet] Old cushion despawn: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Shows the bowl only while the Eat clip plays, the pet is not fainted, and CarriedBy
        /// equals Pet.NoCarrier. The bowl is created the first time it is needed and is then kept
        /// and only toggled.
        /// </summary>
        private void UpdateBowl(Pet p)
        {
            if (p == null || p.Go == null)
            {
                return;
            }
            bool food = p.Clip == "Eat" && !p.Fainted && p.CarriedBy == Pet.NoCarrier;
            if (p.Bowl == null)
            {
                if (!food)
                {
                    return;
                }
                p.Bowl = MakeBowl(p);
                // If creation failed, nothing is shown and the next call tries again.
                if (p.Bowl == null)
                {
                    return;
                }
            }
            if (p.Bowl.activeSelf != food)
            {
                p.Bowl.SetActive(food);
            }
            if (!food)
            {
                return;
            }
            Transform b = p.Bowl.transform;
            //  In front of the animal, before the nose. The offset is in the animal's own units, so it's scaled the same way.
            Vector3 at = p.Go.transform.forward;
            at.y = 0f;
            // When the pet points almost straight up or down (a flat length under 0.1), world
            // forward stands in so LookRotation gets a usable direction.
            if (at.sqrMagnitude < 0.01f)
            {
                at = Vector3.forward;
            }
            at.Normalize();
            // The distance ahead scales with the pet; for example, a dog with Scale 1.5 gets its
            // bowl 0.51 units in front.
            float ahead = (p.Species == PetSpecies.Dog ? 0.34f : 0.24f) * p.Scale;
            b.position = p.Go.transform.position + at * ahead + Vector3.up * 0.005f;
            b.rotation = Quaternion.LookRotation(at, Vector3.up);
        }

        /// <summary>
        /// One mesh is shared by all bowls, and each species gets one cached material set. Any
        /// exception is logged and returns null.
        /// </summary>
        private static GameObject MakeBowl(Pet p)
        {
            try
            {
                if (bowlMesh == null)
                {
                    bowlMesh = BuildBowlMesh();
                }
                bool dog = p.Species == PetSpecies.Dog;
                // && binds tighter than ||, so this reads as "dog with no dog set, or cat with no
                // cat set".
                if (dog && dogBowlMats == null || !dog && catBowlMats == null)
                {
                    Color body = dog ? new Color(0.86f, 0.3f, 0.26f) : new Color(0.42f, 0.66f, 0.9f);
                    Color rim = dog ? new Color(0.95f, 0.85f, 0.75f) : new Color(0.95f, 0.92f, 0.86f);
                    Color kibble = dog ? new Color(0.55f, 0.33f, 0.17f) : new Color(0.66f, 0.45f, 0.26f);
                    // The order body, rim, kibble matches submeshes 0, 1 and 2 of BuildBowlMesh.
                    Material[] mine =
                    {
                        PetMaterials.Make("CozyPet_Bowl_" + (dog ? "Dog" : "Cat"), body, null, 0.55f, 0f, Color.black),
                        PetMaterials.Make("CozyPet_BowlRim", rim, null, 0.5f, 0f, Color.black),
                        PetMaterials.Make("CozyPet_Kibble_" + (dog ? "Dog" : "Cat"), kibble, null, 0.2f, 0f, Color.black),
                    };
                    if (dog)
                    {
                        dogBowlMats = mine;
                    }
                    else
                    {
                        catBowlMats = mine;
                    }
                }
                Material[] mats = dog ? dogBowlMats : catBowlMats;
                GameObject g = new GameObject("CozyPet_FoodBowl");
                g.transform.SetParent(p.Go.transform, false);
                int lr = LayerMask.NameToLayer("Props");
                if (lr >= 0)
                {
                    g.layer = lr;
                }
                g.AddComponent<MeshFilter>().sharedMesh = bowlMesh;
                MeshRenderer mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // The local scale is divided by the pet's lossy scale so that the parent's scaling
                // cancels out. For example, a cat with Scale 3 and lossy scale 1.5 gets clamp 2 ×
                // 0.85 / 1.5 ≈ 1.13 locally, about 1.7 in the world. Max(0.01) guards against
                // dividing by zero.
                float lossy = Mathf.Max(0.01f, p.Go.transform.lossyScale.x);
                g.transform.localScale = Vector3.one * Mathf.Clamp(p.Scale, 0.6f, 2f) *
                                         (dog ? 1f : 0.85f) / lossy;
                return g;
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning($"[CozyPet] Food bowl: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds the bowl from rings of 28 segments. Each ring stores seg + 1 vertices, with the
        /// last one at the same angle as the first, so Band can use i + 1 without wrapping.
        /// </summary>
        private static Mesh BuildBowlMesh()
        {
            const int seg = 28;

            // Joins two rings with two triangles per segment; flip reverses the winding so the
            // faces point the other way.
            void Band(List<int> tris, int lo, int hi, bool flip)
            {
                for (int i = 0; i < seg; i++)
                {
                    int a = lo + i, b = lo + i + 1, c = hi + i, d = hi + i + 1;
                    if (!flip)
                    {
                        tris.Add(a); tris.Add(c); tris.Add(b);
                        tris.Add(b); tris.Add(c); tris.Add(d);
                    }
                    else
                    {
                        tris.Add(a); tris.Add(b); tris.Add(c);
                        tris.Add(b); tris.Add(d); tris.Add(c);
                    }
                }
            }

            List<Vector3> v = new List<Vector3>();
            int Ring(float r, float y)
            {
                int start = v.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float a = i * Mathf.PI * 2f / seg;
                    v.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                }
                return start;
            }

            // Adds a centre vertex raised by bump and an edge ring whose height follows
            // |sin(3a)|·bump·0.6, which gives a lumpy top when bump > 0. up selects the winding.
            void Disc(List<int> tris, float r, float y, bool up, float bump)
            {
                int c1 = v.Count;
                v.Add(new Vector3(0f, y + bump, 0f));
                int first = v.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float a = i * Mathf.PI * 2f / seg;
                    float h = y + (bump > 0f ? Mathf.Abs(Mathf.Sin(a * 3f)) * bump * 0.6f : 0f);
                    v.Add(new Vector3(Mathf.Cos(a) * r, h, Mathf.Sin(a) * r));
                }
                for (int i = 0; i < seg; i++)
                {
                    if (up)
                    {
                        tris.Add(c1); tris.Add(first + i + 1); tris.Add(first + i);
                    }
                    else
                    {
                        tris.Add(c1); tris.Add(first + i); tris.Add(first + i + 1);
                    }
                }
            }

            List<int> body = new List<int>();
            List<int> rim = new List<int>();
            List<int> kib = new List<int>();
            // The outer wall flares from radius 0.085 at the base to 0.115 at height 0.06, and a
            // downward disc closes the bottom.
            int bot = Ring(0.085f, 0f);
            int mid = Ring(0.115f, 0.06f);
            Band(body, bot, mid, false);
            Disc(body, 0.085f, 0f, false, 0f);
            // The rim rings repeat positions already used, so the faces meeting at each edge do
            // not share vertices and RecalculateNormals keeps a separate normal for each side.
            int o1 = Ring(0.115f, 0.06f);
            int i1 = Ring(0.103f, 0.06f);
            Band(rim, o1, i1, false);
            int i0 = Ring(0.103f, 0.06f);
            int c0 = Ring(0.079f, 0.012f);
            // The inner wall runs from radius 0.079 at height 0.012 up to 0.103 at 0.06; it is
            // flipped so it faces inward.
            Band(rim, c0, i0, true);
            // The kibble radius is Lerp(0.085, 0.115, 0.7) - 0.012 = 0.094, set at height 0.042
            // with a bump of 0.012.
            Disc(kib, Mathf.Lerp(0.085f, 0.115f, 0.7f) - 0.012f, 0.042f, true, 0.012f);

            Mesh m = new Mesh();
            m.name = "CozyPet_FoodBowl";
            m.SetVertices(v);
            m.subMeshCount = 3;
            m.SetTriangles(body, 0);
            m.SetTriangles(rim, 1);
            m.SetTriangles(kib, 2);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }


        //  The NavMesh obstacles of a door, cached per door. For a lock: the lock's own field first, then whatever the lock
        //  carries, then whatever its parent carries.
        private NavMeshObstacle[] ObstaclesOf(Component door)
        {
            // A null door returns an empty array that is not cached. Every other door is cached,
            // including one with no obstacles found, so it is never searched again.
            if (door == null)
            {
                return new NavMeshObstacle[0];
            }
            if (obstaclesOf.TryGetValue(door, out NavMeshObstacle[] hit))
            {
                return hit;
            }
            List<NavMeshObstacle> found = new List<NavMeshObstacle>();
            try
            {
                if (door is DoorLock lk)
                {
                    if (fDoorObstacle == null)
                    {
                        // The FieldInfo is looked up once and kept in fDoorObstacle; both the
                        // public and non-public flags are given.
                        fDoorObstacle = typeof(DoorLock).GetField("navMeshObstacle",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }
                    // The extra nm != null catches a destroyed Unity object, which the is test
                    // still sees as a reference but Unity's == reports as null.
                    if (fDoorObstacle != null &&
                        fDoorObstacle.GetValue(lk) is NavMeshObstacle nm && nm != null)
                    {
                        found.Add(nm);
                    }
                    if (found.Count == 0)
                    {
                        found.AddRange(lk.GetComponentsInChildren<NavMeshObstacle>(true));
                    }
                    if (found.Count == 0 && lk.transform.parent != null)
                    {
                        found.AddRange(lk.transform.parent.GetComponentsInChildren<NavMeshObstacle>(true));
                    }
                }
                else
                {
                    // A door that is not a lock is searched from its parent (or from itself when
                    // it has none), inactive children included.
                    Transform root = door.transform.parent != null ? door.transform.parent : door.transform;
                    found.AddRange(root.GetComponentsInChildren<NavMeshObstacle>(true));
                }
            }
            catch
            {
            }
            // If an exception stopped the search, whatever was gathered before it is still cached.
            NavMeshObstacle[] o = found.ToArray();
            obstaclesOf[door] = o;
            // Logs once per door, and only when something was found, giving the first obstacle's
            // shape, size and carving.
            if (guardLogged.Add("obst:" + door.GetInstanceID()) && o.Length != 0)
            {
                CozyPetPlugin.Log.LogInfo(
                    $"[CozyPet] Door '{door.name}' at {door.transform.position:0.0}: obstacle {o[0].shape} size " +
                    $"{(o[0].shape == NavMeshObstacleShape.Box ? o[0].size.ToString("0.00") : o[0].radius.ToString("0.00"))}, " +
                    $"carving {o[0].carving}.");
            }
            return o;
        }

        /// <summary>
        /// Transforms the eight corners of the obstacle's local box (for a capsule, the box around
        /// it) into world space and wraps them. The result is an axis-aligned box that accounts for
        /// rotation and scale.
        /// </summary>
        private static Bounds ObstacleBounds(NavMeshObstacle o)
        {
            Transform t = o.transform;
            Vector3 c = o.center;
            Vector3 e = o.shape == NavMeshObstacleShape.Box
                ? o.size * 0.5f
                : new Vector3(o.radius, o.height * 0.5f, o.radius);
            Bounds b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        b.Encapsulate(t.TransformPoint(c + Vector3.Scale(e, new Vector3(x, y, z))));
                    }
                }
            }
            return b;
        }

        private static bool InObstacle(NavMeshObstacle o, Vector3 point, float margin)
        {
            if (o == null)
            {
                return false;
            }
            Bounds b = ObstacleBounds(o);
            // margin widens only x and z; vertically, the point may lie 1 unit below the box and
            // 0.3 above it. For example, a box spanning y 0 to 2 still contains a point at y -0.8.
            return point.x >= b.min.x - margin && point.x <= b.max.x + margin &&
                   point.z >= b.min.z - margin && point.z <= b.max.z + margin &&
                   point.y >= b.min.y - 1f && point.y <= b.max.y + 0.3f;
        }

        /// <summary>
        /// Checks closed lock doors within 5 flat units first, then closed big doors within 6, and
        /// returns the first hit. door is set only for a DoorLock hit and stays null for a steel
        /// door.
        /// </summary>
        private bool ClosedDoorObstacleAt(Vector3 point, float margin, out string what, out DoorLock door)
        {
            what = null;
            door = null;
            foreach (DoorLock d in guardDoors)
            {
                if (d == null || DoorOpen(d) || FlatDistance(d.transform.position, point) > 5f)
                {
                    continue;
                }
                foreach (NavMeshObstacle o in ObstaclesOf(d))
                {
                    if (InObstacle(o, point, margin))
                    {
                        door = d;
                        what = $"door '{d.name}' at {d.transform.position:0.0}" + (DoorLocked(d) ? " (locked)" : "");
                        return true;
                    }
                }
            }
            foreach (TerminalAccessibleObject td in bigDoors)
            {
                if (td == null || BigDoorOpen(td) || FlatDistance(td.transform.position, point) > 6f)
                {
                    continue;
                }
                foreach (NavMeshObstacle o in ObstaclesOf(td))
                {
                    if (o == null)
                    {
                        continue;
                    }
                    if (InObstacle(o, point, margin))
                    {
                        what = $"steel door '{td.name}' at {td.transform.position:0.0}";
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only writes log lines: each closed lock door within 2.5 flat units is reported once per
        /// pet and door, through a key kept in guardLogged, with the first obstacle's world box.
        /// </summary>
        private void NearDoorReport(Pet p, Vector3 pos)
        {
            foreach (DoorLock d in guardDoors)
            {
                if (d == null || DoorOpen(d) || FlatDistance(d.transform.position, pos) > 2.5f)
                {
                    continue;
                }
                NavMeshObstacle[] os = ObstaclesOf(d);
                string key = p.Id + ":near:" + d.GetInstanceID();
                if (!guardLogged.Contains(key))
                {
                    guardLogged.Add(key);
                    string box = os.Length > 0 && os[0] != null
                        ? ObstacleBounds(os[0]).min.ToString("0.00") + " - " + ObstacleBounds(os[0]).max.ToString("0.00") +
                          (os[0].enabled ? "" : " (obstacle off)")
                        : "no obstacle";
                    CozyPetPlugin.Log.LogInfo(
                        $"[CozyPet] Pet #{p.Id} is near a closed door at {d.transform.position:0.0}: pet {pos:0.00}, door box {box}.");
                }
            }
        }

        /// <summary>
        /// Accepts only bool-driven triggers with no DoorLock above or below them. It then climbs
        /// the hierarchy looking for door-like words in the names, and gives up at an
        /// EntranceTeleport or at the root.
        /// </summary>
        private static bool LooksLikeDoor(AnimatedObjectTrigger a)
        {
            if (a == null || !a.isBool)
            {
                return false;
            }
            //  The locks are handled by DoorLock already.
            if (a.GetComponentInParent<DoorLock>() != null || a.GetComponentInChildren<DoorLock>() != null)
            {
                return false;
            }
            Transform t = a.transform;
            while (t != null && t.parent != t)
            {
                string n = t.name.ToLowerInvariant();
                // The name test comes before the EntranceTeleport test, so a transform that
                // matches both counts as a door.
                if (n.Contains("door") || n.Contains("glass") || n.Contains("shower") || n.Contains("gate"))
                {
                    return true;
                }
                if (t.GetComponent<EntranceTeleport>() != null)
                {
                    return false;
                }
                t = t.parent;
            }
            return false;
        }

    }
}
