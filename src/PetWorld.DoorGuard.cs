/*
 * Keeps pets from walking through closed doors. DoorGuard is the per-pet gate: it samples points
 * along the pet's next stride, sphere-casts ahead, then hands over to PanelAhead, and every hit
 * ends in StopAtDoor. StopAtDoor halts the NavMeshAgent, marks the pet in doorBlocked (read by
 * BlockedByDoor), and may call the reflected open method under a per-door cooldown it shares with
 * OpenNearestDoor. GuardScan caches guardDoors and bigDoors and refreshes them at most every 4 s,
 * and DoorReflection fills the reflected members; LockedDoorNear, ClosedDoorAt and ClosedDoorNear
 * read the caches without refreshing them, so one of those two must have run first.
 * TryOpenAnimatedDoor and GlassDoorScan rescan the scene on their own timers, LockedDoorGiveUp
 * blacklists the pet's target and backs it off, and guardLogged keeps each log line to once per
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using GameNetcodeStuff;

namespace CozyPet;

internal sealed partial class PetWorld : MonoBehaviour
{
    /// <summary>
    /// Restarts the check sequence at step 0, with the first deadline checkTimes[0] seconds after
    /// now; unscaled time is used, so Time.timeScale does not stretch the wait.
    /// </summary>
    internal void ScheduleSaveCheck()
    {
        checkStep = 0;
        freshCheckAt = Time.unscaledTime + checkTimes[0];
        freshSlot = false;
        checkStartedAt = Time.unscaledTime;
    }

    /// <summary>Opens a door that is not a DoorLock: a shower door, a bathroom door, a curtain, a sliding door.
    /// The door is this object's own animation; calling it from the pet's side plays it exactly as though a
    /// player had used it.</summary>
    private void TryOpenAnimatedDoor(Pet p, PlayerControllerB owner)
    {
        // The scene-wide FindObjectsOfType search runs at most once every 5 s; between searches
        // the cached animDoors array is reused, and entries destroyed since then show up as null.
        if (Time.time >= nextAnimDoorScan)
        {
            nextAnimDoorScan = Time.time + 5f;
            var found = new System.Collections.Generic.List<AnimatedObjectTrigger>();
            foreach (AnimatedObjectTrigger t in UnityEngine.Object.FindObjectsOfType<AnimatedObjectTrigger>())
            {
                if (LooksLikeDoor(t)) found.Add(t);
            }
            animDoors = found.ToArray();
            // The list is logged only when its size changes, and at most the first ten names are
            // written.
            if (animDoors.Length != animDoorsLogged)
            {
                animDoorsLogged = animDoors.Length;
                var names = new System.Collections.Generic.List<string>();
                for (int i = 0; i < animDoors.Length && i < 10; i++) names.Add("'" + animDoors[i].name + "' " + animDoors[i].transform.position.ToString("0.0"));
                CozyPetPlugin.Log.LogInfo("[CozyPet] Animated doors here: " + animDoors.Length + (names.Count > 0 ? " | " + String.Join(" | ", names.ToArray()) : ""));
            }
        }
        Vector3 pos = p.Go.transform.position;
        foreach (AnimatedObjectTrigger t in animDoors)
        {
            if (t == null) continue;
            Vector3 at = t.transform.position;
            // The centre of the first child renderer's bounds is used when there is one; otherwise
            // the trigger's own transform position is used.
            Renderer rend = t.GetComponentInChildren<Renderer>();
            if (rend != null) at = rend.bounds.center;
            // Only doors within 2.5 m vertically and 1.8 m by FlatDistance count, so a door on
            // another floor is ignored.
            if (Mathf.Abs(at.y - pos.y) > 2.5f) continue;
            if (FlatDistance(at, pos) > 1.8f) continue;

            // Wanted to go through it and cannot: find which side it would take over the top
            // and put the pet there, no matter how far short the agent stopped.
            bool tried = animDoorTried.TryGetValue(t, out float triedAt);
            if (tried && Time.time - triedAt > 1.5f
                && p.StuckFor > 1.2f && owner != null)
            {
                Vector3 over = at - pos;
                over.y = 0f;
                // If the pet stands right on the door centre, the direction toward the owner is
                // used instead.
                if (over.sqrMagnitude < 0.01f) over = owner.transform.position - pos;
                over.y = 0f;
                if (over.sqrMagnitude > 0.0001f)
                {
                    Vector3 beyond = at + over.normalized * 1.0f;
                    // The pet's own height is kept, so the placement does not move it onto another
                    // floor.
                    beyond.y = pos.y;
                    PlaceAt(p, beyond, p.Inside);
                    p.StuckFor = 0f;
                    // The entry is removed, so another slip-through needs a new open attempt
                    // first.
                    animDoorTried.Remove(t);
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " slipped through the door '" + t.name + "' at " + at.ToString("0.0") + ".");
                    return;
                }
            }

            if (t.boolValue) continue; // already open
            // Each trigger is fired at most once every 3 s, even when several pets stand near it.
            if (animDoorCooldown.TryGetValue(t, out float readyAt) && Time.time < readyAt) continue;
            animDoorCooldown[t] = Time.time + 3f;
            // Only the first attempt is recorded, so the 1.5 s slip-through delay counts from that
            // first try and not from later retries.
            if (!tried) animDoorTried[t] = Time.time;
            try
            {
                t.TriggerAnimationNonPlayer(false, true, false);
                // DoorWaitUntil is set 0.9 s ahead to give the animation time to play.
                p.DoorWaitUntil = Time.time + 0.9f;
                CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " opened an animated door '" + t.name + "' at " + at.ToString("0.0") + ".");
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Animated door open failed: " + e.Message);
            }
            // At most one door is handled per call; doors that are already open or cooling down
            // are skipped, so a later door in the list can still be handled.
            return;
        }
    }

    private static bool GlassLike(Transform t)
    {
        // Only the door and the barrier, never their frame, signs or latch.
        for (int i = 0; t != null && i < 6; i++, t = t.parent)
        {
            // Case-insensitive substring match on the object and up to five of its parents, six
            // names in all.
            string n = t.name.ToLowerInvariant();
            if (n.Contains("glass") || n.Contains("shower") || n.Contains("bathroomdoor") || n.Contains("bathdoor")
                || n.Contains("curtain") || n.Contains("slidingdoor")) return true;
        }
        return false;
    }

    private static string PathOf(Transform t)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Inserting at the front builds the path root-first from at most four levels, for example
        // "Room/Door/Panel/Mesh".
        for (int i = 0; t != null && i < 4; i++, t = t.parent) parts.Insert(0, t.name);
        return String.Join("/", parts.ToArray());
    }

    private void StuckReport(Pet p)
    {
        Vector3 at = p.Go.transform.position;
        // Positions are grouped into 3 m cells so each cell is reported once. Example: (4.4, 0,
        // -1.6) gives 4.4/3 = 1.47 → 1, 0 → 0, -0.53 → -1, so the key is "1:0:-1".
        string key = Mathf.RoundToInt(at.x / 3f) + ":" + Mathf.RoundToInt(at.y / 3f) + ":" + Mathf.RoundToInt(at.z / 3f);
        if (!stuckSpotLogged.Add(key)) return;
        // The sphere has a 0.9 m radius and sits 0.6 m ahead and 0.5 m up; it checks every layer
        // and includes triggers, and the number of results is limited by the size of stuckCols.
        int n = Physics.OverlapSphereNonAlloc(at + p.Go.transform.forward * 0.6f + Vector3.up * 0.5f, 0.9f, stuckCols, ~0, QueryTriggerInteraction.Collide);
        var names = new System.Collections.Generic.List<string>();
        for (int i = 0; i < n; i++)
        {
            Collider c = stuckCols[i];
            if (c == null || c.transform.IsChildOf(p.Go.transform)) continue;
            names.Add("'" + PathOf(c.transform) + "'" + (c.isTrigger ? " trigger" : "") + " layer " + LayerMask.LayerToName(c.gameObject.layer));
        }
        CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " is stuck at " + at.ToString("0.0") + "; in front: " + (names.Count > 0 ? String.Join(" | ", names.ToArray()) : "nothing"));
    }

    /// <summary>Opens the nearest closed, unlocked door.</summary>
    private bool OpenNearestDoor(Pet p, float range)
    {
        // DoorReflection must supply mOpenAsEnemy; without it no door can be opened and the method
        // returns false.
        DoorReflection();
        if (mOpenAsEnemy == null) return false;
        GuardScan();

        Vector3 pos = p.Go.transform.position;
        DoorLock best = null;
        // Starting bestDist at range means only doors strictly closer than range can win.
        float bestDist = range;
        foreach (DoorLock d in guardDoors)
        {
            if (d == null || DoorOpen(d) || DoorLocked(d)) continue;
            Vector3 center = DoorCenter(d);
            if (Mathf.Abs(center.y - pos.y) > 2.5f) continue;      // a door on another floor is not in range
            float f = FlatDistance(center, pos);
            if (f < bestDist) { bestDist = f; best = d; }
        }
        if (best == null) return false;

        // Returns true while the cooldown runs, so the caller treats the door as still being
        // opened and does not look elsewhere.
        if (doorCooldown.TryGetValue(best, out float until) && Time.time < until) return true; // already waiting on it

        try
        {
            // The cooldown is set before the call, so a call that throws also waits 2.5 s before
            // the next try.
            doorCooldown[best] = Time.time + 2.5f;
            mOpenAsEnemy.Invoke(best, null);
            p.DoorWaitUntil = Time.time + 0.9f;
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " opened the door at " + DoorCenter(best).ToString("0.0") + " (" + bestDist.ToString("0.0") + " m away).");
            return true;
        }
        catch (Exception e)
        {
            // The warning is written only once for the whole component, not once per failure.
            if (!doorWarned) { doorWarned = true; CozyPetPlugin.Log.LogWarning("[CozyPet] Door open failed: " + e.Message); }
        }
        return false;
    }

    /// <summary>A locked door this close and in front of it, or closed giant steel door, is standing between the
    /// pet and what it wants. Anything further away is not a reason to give up on the item.</summary>
    private bool LockedDoorNear(Vector3 pos, float range, out Vector3 at)
    {
        // When nothing is found, at is left as the given position.
        at = pos;
        foreach (DoorLock d in guardDoors)
        {
            if (d == null || DoorOpen(d)) continue;
            if (!DoorLocked(d)) continue;
            Vector3 c = DoorCenter(d);
            // Doors are checked in list order, and the first match is returned rather than the
            // nearest one.
            if (Mathf.Abs(c.y - pos.y) < 2.5f && FlatDistance(c, pos) < range) { at = c; return true; }
        }
        // The big steel doors have no DoorLock, so their terminal object is checked instead.
        foreach (TerminalAccessibleObject d in bigDoors)
        {
            if (d == null || BigDoorOpen(d)) continue;
            Vector3 c = d.transform.position;
            // Big doors get looser limits: 3.5 m vertically and range + 1 m flat.
            if (Mathf.Abs(c.y - pos.y) < 3.5f && FlatDistance(c, pos) < range + 1f) { at = c; return true; }
        }
        return false;
    }

    /// <summary>If the pet has been stuck for a while with a closed door in the way, it gives up on the item and
    /// goes and does something else.</summary>
    private void LockedDoorGiveUp(Pet p, float dt)
    {
        // Any of these states also resets the accumulated wait, so a pet that is carried or
        // resting starts counting from zero afterwards.
        if (!p.Inside || p.Resting || p.Fainted || p.CarriedBy != Pet.NoCarrier || p.Action != 0 || Time.time < p.BackoffUntil)
        {
            p.LockedWait = 0f;
            return;
        }
        GuardScan();

        Vector3 pos = p.Go.transform.position;
        Vector3 door;
        // Counts only when the pet is slow (speed below 0.35) or has been stuck longer than
        // 0.3 s, and a locked door is within 2 m.
        if ((p.Speed < 0.35f || p.StuckFor > 0.3f) && LockedDoorNear(pos, 2f, out door))
        {
            p.LockedWait += dt;
            // The pet gives up only after 2.5 s of accumulated waiting.
            if (p.LockedWait < 2.5f) return;

            p.LockedWait = 0f;
            p.StuckFor = 0f;
            if (p.Target != null)
            {
                // The item is blacklisted for 90 s, so the pet's next search skips it for that
                // time.
                blacklist[p.Target] = Time.time + 90f;
                CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " gave up '" + (p.Target.itemProperties != null ? p.Target.itemProperties.itemName : p.Target.name)
                    + "' behind a locked door at " + door.ToString("0.0") + "; looking for another item.");
                p.Target = null;
                // NextSearch is reset to zero.
                p.NextSearch = 0f;
            }
            else
            {
                CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " turned away from a locked door at " + door.ToString("0.0") + ".");
            }
            // Away from the door, with the door cooled off for a while.
            Vector3 away = pos - door;
            away.y = 0f;
            // If the pet stands on the door centre, it backs up opposite its facing.
            if (away.sqrMagnitude < 0.01f) away = -p.Go.transform.forward;
            Vector3 to = pos + away.normalized * 3f;
            NavMeshHit hit;
            // The point 3 m away is snapped to a NavMesh spot within 2 m; if there is none, the
            // raw point is kept.
            if (NavMesh.SamplePosition(to, out hit, 2f, NavMesh.AllAreas)) to = hit.position;
            p.BackoffPoint = to;
            // The backoff lasts 3 s, and the early-return check at the top skips this method until
            // it ends.
            p.BackoffUntil = Time.time + 3f;
            return;
        }
        // Away from a locked door the wait drains at the same rate it builds. Example: 1.0 s near
        // and then 0.4 s away leaves 0.6 s, so the 2.5 s limit needs mostly continuous waiting.
        p.LockedWait = Mathf.Max(0f, p.LockedWait - dt);
    }

    private void GlassDoorScan()
    {
        if (Time.time < nextGlassScan) return;
        // The scene is rescanned at most once every 10 s.
        nextGlassScan = Time.time + 10f;
        int cleared = 0;
        var found = new System.Collections.Generic.List<string>();
        foreach (NavMeshObstacle o in UnityEngine.Object.FindObjectsOfType<NavMeshObstacle>())
        {
            if (o == null) continue;
            // Obstacles that belong to a DoorLock or a terminal object are left alone, so real
            // doors keep blocking the NavMesh.
            if (o.GetComponentInParent<DoorLock>() != null || o.GetComponentInChildren<DoorLock>() != null) continue;
            if (o.GetComponentInParent<TerminalAccessibleObject>() != null) continue;
            bool glass = GlassLike(o.transform);
            // Disabling a NavMeshObstacle removes its blocking from agent pathing, which lets pets
            // path through these doors.
            if (glass && o.enabled) { o.enabled = false; cleared++; }
            // glassSeen keeps instance ids across scans, so each obstacle is logged once, with at
            // most 15 entries per scan.
            if (glassSeen.Add(o.GetInstanceID()) && found.Count < 15)
                found.Add((glass ? "[off] " : "") + "'" + PathOf(o.transform) + "' " + o.transform.position.ToString("0.0") + (o.carving ? " carving" : ""));
        }
        if (cleared > 0 || found.Count > 0)
            CozyPetPlugin.Log.LogInfo("[CozyPet] Other NavMesh blockers: "
                + (cleared > 0 ? cleared + " glass/shower door(s) made passable | " : "")
                + String.Join(" | ", found.ToArray()));
    }

    /// <summary>
    /// True for 1 s after the last StopAtDoor for this pet.
    /// </summary>
    private bool BlockedByDoor(Pet p) => doorBlocked.TryGetValue(p, out float until) && Time.time < until;

    private void GuardScan()
    {
        if (Time.time < nextGuardScan) return;
        // Doors are refreshed at most every 4 s; in between, callers see the cached arrays.
        nextGuardScan = Time.time + 4f;
        guardDoors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
        var big = new List<TerminalAccessibleObject>();
        // The reflection lookup runs only once, even if the fields are not found.
        if (!bigReflect)
        {
            bigReflect = true;
            fBigDoorOpen = typeof(TerminalAccessibleObject).GetField("isDoorOpen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fIsBigDoor = typeof(TerminalAccessibleObject).GetField("isBigDoor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fBigDoorOpen == null)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Big door open state not found; a big door the pet touches counts as closed.");
            }
        }
        foreach (TerminalAccessibleObject t in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
        {
            if (t == null) continue;
            // If isBigDoor cannot be found or read, every terminal object is treated as a big
            // door.
            bool isBig = true;
            try
            {
                if (fIsBigDoor != null) isBig = (bool)fIsBigDoor.GetValue(t);
            }
            catch { }
            if (isBig) big.Add(t);
        }
        bigDoors = big.ToArray();
    }

    private static bool BigDoorOpen(TerminalAccessibleObject t)
    {
        // If the field is missing or the read fails, the door counts as closed.
        try { return fBigDoorOpen != null && (bool)fBigDoorOpen.GetValue(t); } catch { return false; }
    }

    /// <summary>
    /// If the field is missing or the read fails, the door counts as closed.
    /// </summary>
    private static bool DoorOpen(DoorLock d) { try { return fDoorOpened != null && (bool)fDoorOpened.GetValue(d); } catch { return false; } }
    /// <summary>
    /// If the field is missing or the read fails, the door counts as unlocked.
    /// </summary>
    private static bool DoorLocked(DoorLock d) { try { return fDoorLocked != null && (bool)fDoorLocked.GetValue(d); } catch { return false; } }
    /// <summary>
    /// Transform.IsChildOf is also true when t is root itself.
    /// </summary>
    private static bool Under(Transform t, Transform root) => t != null && root != null && t.IsChildOf(root);

    /// <summary>Does this collider belong to a door that is currently shut?</summary>
    private bool ClosedDoorAt(Collider col, Vector3 at, out string what, out DoorLock door)
    {
        what = null;
        door = null;
        foreach (DoorLock d in guardDoors)
        {
            if (d == null) continue;
            Vector3 center = DoorCenter(d);
            if (Mathf.Abs(center.y - at.y) > 2.5f) continue;
            float f = FlatDistance(center, at);
            // A door counts when its centre is within 0.8 m, or within 1.8 m if the collider sits
            // under the door or its parent. Example: at 1.2 m, a collider under the door's parent
            // counts, but an unrelated wall does not.
            bool near = f < 0.8f || (f < 1.8f && (Under(col.transform, d.transform) || Under(col.transform, d.transform.parent)));
            if (!near) continue;
            // The first nearby door decides: if it is open the result is false, even if another
            // closed door is also nearby.
            if (DoorOpen(d)) return false;
            door = d;
            what = "door '" + d.name + "' at " + center.ToString("0.0") + (DoorLocked(d) ? " (locked)" : "");
            return true;
        }
        // The big steel doors: no DoorLock at all.
        foreach (TerminalAccessibleObject d in bigDoors)
        {
            if (d == null) continue;
            Vector3 center = d.transform.position;
            if (Mathf.Abs(center.y - at.y) > 3.5f || FlatDistance(center, at) > 3.5f) continue;
            if (!(Under(col.transform, d.transform) || Under(col.transform, d.transform.parent))) continue;
            if (BigDoorOpen(d)) return false;
            what = "steel door '" + d.name + "' at " + center.ToString("0.0");
            return true;
        }
        return false;
    }

    /// <summary>Is there a closed door close to this spot?</summary>
    private bool ClosedDoorNear(Vector3 pos, float range)
    {
        foreach (DoorLock d in guardDoors)
        {
            if (d == null || DoorOpen(d)) continue;
            if (Mathf.Abs(DoorCenter(d).y - pos.y) >= 2.5f) continue;
            // Lock state is not checked here; any closed door within range counts.
            if (FlatDistance(DoorCenter(d), pos) < range) return true;
        }
        foreach (TerminalAccessibleObject d in bigDoors)
        {
            if (d == null || BigDoorOpen(d)) continue;
            if (Mathf.Abs(d.transform.position.y - pos.y) >= 3.5f) continue;
            // Big doors get 1.5 m extra flat range and 3.5 m vertical tolerance.
            if (FlatDistance(d.transform.position, pos) < range + 1.5f) return true;
        }
        return false;
    }

    /// <summary>Is there a closed door at this height anywhere between the two points?</summary>
    private bool ClosedDoorBetween(Vector3 from, Vector3 to)
    {
        DoorReflection();
        GuardScan();
        // Samples every 0.1 m, clamped to between 1 and 600 steps, so spans over 60 m are sampled
        // more coarsely. Example: 2.35 m gives 24 steps and 23 interior points; both endpoints are
        // skipped.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 0.1f), 1, 600);
        for (int i = 1; i < steps; i++)
        {
            // Each sample is lifted by 0.3 before the point check, which uses zero radius.
            Vector3 at = Vector3.Lerp(from, to, (float)i / steps) + Vector3.up * 0.3f;
            if (ClosedDoorObstacleAt(at, 0f, out string found, out _)) return true;
        }
        // Directly through a wall counts as well: a ray at knee height and at shoulder height.
        foreach (float h in new float[] { 0.5f, 1.1f })
        {
            Vector3 f = from + Vector3.up * h;
            Vector3 d = (to + Vector3.up * h) - f;
            float l = d.magnitude;
            if (l < 0.05f) continue;
            // Triggers are ignored, and the number of hits is limited by the size of guardHits.
            int n = Physics.RaycastNonAlloc(f, d / l, guardHits, l, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = guardHits[i].collider;
                if (c != null && ClosedDoorAt(c, guardHits[i].point, out string what, out _)) return true;
            }
        }
        return false;
    }

    /// <summary>Does the straight-line step run into something solid?
    /// Cast from the pet's own position along the step, skipping its own body, the floor and players.</summary>
    private static bool SolidAhead(Pet p, Vector3 step)
    {
        float dist = step.magnitude;
        // A zero-length step never counts as blocked.
        if (dist < 0.0001f) return false;
        // Size is clamped to between 0.5 and 2, so very small or very large pets do not shrink or
        // stretch the cast beyond those limits.
        float sc = Mathf.Clamp(p.Scale, 0.5f, 2f);
        Vector3 dir = step / dist;
        // The cast starts at height 0.4×sc with radius 0.15×sc and reaches 0.25×sc
        // past the step.
        int n = Physics.SphereCastNonAlloc(p.Go.transform.position + Vector3.up * (0.4f * sc), 0.15f * sc, dir,
            guardHits, dist + 0.25f * sc, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = guardHits[i].collider;
            if (c == null) continue;
            if (c.transform.IsChildOf(p.Go.transform)) continue;               // its own body
            if (guardHits[i].distance <= 0f) continue;                         // still inside a wall
            // A dot product above 0.6 means the surface is tilted less than about 53° from flat.
            if (Vector3.Dot(guardHits[i].normal, Vector3.up) > 0.6f) continue;   // the floor or a slope
            if (c.GetComponentInParent<PlayerControllerB>() != null) continue; // somebody nearby
            return true;
        }
        return false;
    }

    /// <summary>Waiting at a closed door: it stays where it is and asks the nearest door to open.
    /// Nothing teleports THROUGH a door.</summary>
    private void WaitBehindDoor(Pet p)
    {
        // The open attempt's result is ignored; the pet stops either way.
        OpenNearestDoor(p, 4f);
        Stop(p);
        // Resetting StuckFor keeps stuck-based checks, such as the slip-through in
        // TryOpenAnimatedDoor, from counting this wait.
        p.StuckFor = 0f;
        // Logged once per pet for the life of this component.
        if (guardLogged.Add(p.Id + ":behind"))
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " waits behind a closed door (no teleport through it).");
    }

    /// <summary>
    /// Stops the pet at a closed door BEFORE it goes through.
    /// Checked along its next stride (0.1 m steps, 0.35 m per size unit plus a bit for its speed)
    /// and along a forward sphere cast; a door panel ahead is handled by PanelAhead.
    /// Returns false when nothing is in the way.
    /// </summary>
    private bool DoorGuard(Pet p)
    {
        NavMeshAgent nav = p.Agent;
        // With no agent, or one that is disabled or off the NavMesh, there is no path to guard, so
        // the method returns false.
        if (nav == null || !nav.enabled || !nav.isOnNavMesh) return false;
        // Resting, fainted or carried pets are not walking on their own.
        if (p.Resting || p.Fainted || p.CarriedBy != Pet.NoCarrier) return false;
        DoorReflection();
        GuardScan();

        Vector3 pos = p.Go.transform.position;
        // The desired velocity is flattened, so only the horizontal heading is checked.
        Vector3 heading = nav.desiredVelocity;
        heading.y = 0f;
        if (heading.sqrMagnitude < 0.01f)
        {
            // The agent reports no velocity this frame (a new path, the end of one): use the way it is heading.
            if (!nav.hasPath) return false;
            heading = nav.steeringTarget - pos;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.01f) return false;
        }
        Vector3 dir = heading.normalized;
        float sc = Mathf.Clamp(p.Scale, 0.5f, 2f);
        // Its own next stride only, never the metres ahead.
        float see = 0.35f * sc + Mathf.Min(1f, nav.velocity.magnitude * 0.25f);

        // Inside a closed door already (a flee or a jump landed it there): stop at once.
        bool inside = ClosedDoorObstacleAt(pos, 0.05f, out string here, out DoorLock hereDoor);
        // Logged once per pet and door description.
        if (inside && guardLogged.Add(p.Id + ":in:" + here))
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Pet #" + p.Id + " is INSIDE a closed " + here
                + " (agent path " + nav.pathStatus + ", speed " + nav.velocity.magnitude.ToString("0.0") + ").");
        }
        // Being inside a closed door stops the pet before any look-ahead is done.
        if (inside) return StopAtDoor(p, nav, here, hereDoor);

        // The agent's own path: sample every 0.10 m; thin parts are caught in the swept check below.
        for (float f = 0.1f; f <= see + 0.001f; f += 0.1f)
        {
            if (ClosedDoorObstacleAt(pos + dir * f, 0.15f * sc, out string found, out DoorLock foundDoor))
                return StopAtDoor(p, nav, found, foundDoor);
        }
        NearDoorReport(p, pos);

        // Sphere cast from knee height, started a little behind the pet.
        float radius = 0.2f * sc;
        // The origin is moved back by one radius so the sphere also covers the pet's front edge.
        Vector3 castOrigin = pos + Vector3.up * (0.35f * sc) - dir * radius;
        float castDist = 0.6f * sc + Mathf.Min(1.2f, nav.velocity.magnitude * 0.25f);
        int hits = Physics.SphereCastNonAlloc(castOrigin, radius, dir, guardHits, castDist, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            Collider c = guardHits[i].collider;
            if (c == null || c.transform.IsChildOf(p.Go.transform)) continue;
            // A hit at distance 0 started inside the collider and has no usable point, so the
            // collider's closest point to the origin is used instead.
            Vector3 spot = guardHits[i].distance <= 0f ? SafeClosestPoint(c, castOrigin) : guardHits[i].point;
            if (ClosedDoorAt(c, spot, out string found, out DoorLock foundDoor))
                return StopAtDoor(p, nav, found, foundDoor);
        }

        // No door IN it, but its door panel may be.
        return PanelAhead(p, nav, pos, dir, sc);
    }

    private static Vector3 SafeClosestPoint(Collider col, Vector3 at)
    {
        // Collider.ClosestPoint only works on primitive and convex mesh colliders.
        MeshCollider mesh = col as MeshCollider;
        if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider || (mesh != null && mesh.convex))
            return col.ClosestPoint(at);
        // Other colliders use the closest point on their bounding box, which can be coarser.
        return col.bounds.ClosestPoint(at);
    }

    /// <summary>The top of the door's own hierarchy: goes up at most three parents
    /// while the parent's name still says "door".</summary>
    private static Transform DoorTop(DoorLock d)
    {
        Transform best = d.transform;
        // Example: a DoorLock on "DoorTrigger" under "SteelDoor" under "Hallway" returns
        // SteelDoor, because "Hallway" has no "door" in it.
        for (int i = 0; i < 3 && best.parent != null; i++, best = best.parent)
        {
            if (best.parent.name.IndexOf("door", StringComparison.OrdinalIgnoreCase) < 0) break;
        }
        return best;
    }

    /// <summary>A door with its panel in the way. The pet stops there; once the door has been open for a
    /// while it is let through for three seconds.</summary>
    private bool PanelAhead(Pet p, NavMeshAgent nav, Vector3 pos, Vector3 dir, float sc)
    {
        // During a granted pass the panel is not checked at all.
        bool assisted = panelPassUntil.TryGetValue(p, out float at) && Time.time < at;
        if (assisted) return false;

        // Nearest door this way, not in order of the list.
        DoorLock door = null;
        // The nearest door within 2.5 m is chosen by its transform position, not DoorCenter.
        float nearest = 2.5f;
        foreach (DoorLock d in guardDoors)
        {
            if (d == null || Mathf.Abs(d.transform.position.y - pos.y) > 2.5f) continue;
            float g = FlatDistance(d.transform.position, pos);
            if (g < nearest) { nearest = g; door = d; }
        }
        // Leaving the door area clears the contact timer.
        if (door == null) { panelSince.Remove(p); return false; }

        Transform part = DoorTop(door);
        float gap = 0.15f * sc;   // cast origin behind the pet, so overlaps at the origin do not count
        float range = 0.45f * sc + Mathf.Min(1f, nav.velocity.magnitude * 0.25f);
        Collider hit = null;
        foreach (float h in PanelHeights)
        {
            // One cast per entry in PanelHeights, each scaled by sc. The origin is moved back by
            // gap, and the cast distance is lengthened by gap to make up for it.
            int hits = Physics.SphereCastNonAlloc(pos + Vector3.up * (h * sc) - dir * gap, gap, dir, guardHits, range + gap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits && hit == null; i++)
            {
                Collider c = guardHits[i].collider;
                if (c == null || c.isTrigger) continue;             // a trigger never solid-ly blocks the pet
                if (c.transform.IsChildOf(p.Go.transform)) continue;                 // the pet's own body
                // Only colliders under the door's top transform count as the panel.
                if (!c.transform.IsChildOf(part)) continue;                          // a wall or the floor is not the panel
                if (Vector3.Dot(guardHits[i].normal, Vector3.up) > 0.6f) continue;     // the floor or a slope is not the panel
                hit = c;
            }
            if (hit != null) break;
        }
        if (hit == null) { panelSince.Remove(p); return false; }

        // Reported once per door and open state.
        bool open = DoorOpen(door);
        bool locked = DoorLocked(door);
        // since records the first contact with the panel, not when the door opened.
        if (!panelSince.TryGetValue(p, out float since)) panelSince[p] = since = Time.time;
        // Including the open state in the key logs once while closed and once more when it opens.
        if (guardLogged.Add(p.Id + ":panel:" + door.GetInstanceID() + ":" + open))
        {
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " has a door panel in the way: '" + hit.name + "' (layer " + LayerMask.LayerToName(hit.gameObject.layer)
                + ") of door at " + door.transform.position.ToString("0.0") + ", door counts as " + (open ? "OPEN" : "closed") + (locked ? ", locked" : "") + ".");
        }

        // Once the door has been open for a while the door panel no longer keeps it back.
        if (open && Time.time - since > 2.5f)
        {
            panelPassUntil[p] = Time.time + 3f;
            panelSince.Remove(p);
            return false;
        }
        // An open door is passed as null, so StopAtDoor does not try to open it again.
        return StopAtDoor(p, nav, "door panel at " + door.transform.position.ToString("0.0"), open ? null : door);
    }

    /// <summary>Stops the pet and leaves it there. An unlocked door is asked to open (at most every 2.5 s);
    /// otherwise the pet waits until somebody opens it. Always returns true.</summary>
    private bool StopAtDoor(Pet p, NavMeshAgent nav, string what, DoorLock door)
    {
        nav.isStopped = true;
        nav.velocity = Vector3.zero;
        // The wait is extended to at least 0.3 s from now and never shortened here; a successful
        // open below replaces it with now + 0.9 s.
        p.DoorWaitUntil = Mathf.Max(p.DoorWaitUntil, Time.time + 0.3f);
        // Blocked status lasts 1 s and must be renewed by further stops.
        doorBlocked[p] = Time.time + 1f;

        bool opening = false;
        // Locked doors and null doors, which include big steel doors, are never opened here; the
        // pet just waits.
        if (door != null && !DoorLocked(door) && mOpenAsEnemy != null)
        {
            // This uses the same per-door cooldown as OpenNearestDoor, so the two never fire a
            // door more often than every 2.5 s.
            if (!doorCooldown.TryGetValue(door, out float nextTry) || Time.time >= nextTry)
            {
                try
                {
                    doorCooldown[door] = Time.time + 2.5f;
                    mOpenAsEnemy.Invoke(door, null);
                    p.DoorWaitUntil = Time.time + 0.9f;
                    opening = true;
                }
                catch (Exception e)
                {
                    if (!doorWarned) { doorWarned = true; CozyPetPlugin.Log.LogWarning("[CozyPet] Door open failed: " + e.Message); }
                }
            }
        }

        // The description includes the door's position, so each door logs once per pet.
        if (guardLogged.Add(p.Id + ":" + what))
        {
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " stopped at a closed " + what
                + (opening ? " and opens it." : "; it waits until somebody opens it."));
        }
        return true;
    }
}
