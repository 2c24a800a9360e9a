/*
 * Runs the host's per-frame decision for each pet. It works out whom the pet follows, then chooses
 * between being carried, resting, fighting, scavenging, collecting, following or standing still.
 * It then moves the pet either along NavMesh paths or by direct stepping and teleports, and last
 * picks an animation clip. Per-pet fields such as Target, Carried, Action and the timers carry
 * decisions from one frame into the next. Scavenging runs FindTarget, SeekItem, BeginAction and
 * DoAction in turn, while the item cache, blacklist and nav retry times sit on the component and
 * are shared by every pet. Each replicated change clears nextSend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace CozyPet;

internal sealed partial class PetWorld : MonoBehaviour
{
    /// <summary>
    /// The authoritative brain. One pet, one frame: where should this pet be, doing what, and which
    /// animation should everyone see. Reads the replicated input, writes the replicated state.
    /// </summary>
    private void HostThink(Pet p, float dt)
    {
        // StartOfRound.Instance may be null, and every use of round below checks for that first.
        StartOfRound round = StartOfRound.Instance;

        if (LeftToDie(p)) { return; }

        // Players leave and join. Resolve the owner before carrying, follow and guard decisions read it.
        ResolveOwner(p);
        // Runs after ResolveOwner so it works with the owner id as just re-resolved.
        TransferIfOwnerDied(p);
        // Riding in a carrier: the pet decides nothing while it does.
        if (p.CarriedBy != Pet.NoCarrier)
        {
            NoNav(p);
            // When CarryStep returns true the pet is still being carried, so only the carry pose
            // and ship flag are refreshed and the rest of the frame is skipped.
            if (CarryStep(p))
            {
                // Speed is normally smoothed toward a target, so zeroing it here means the pet
                // starts from a standstill once it is set down.
                p.Speed = 0f;
                ChooseAnim(p, dt);
                // InShip counts only a pet whose transform is parented directly to the elevator.
                p.InShip = Elevator != null && p.Go.transform.parent == Elevator;
                return;
            }
        }
        // The cushion steps run before any movement choice because p.Resting later decides between
        // NoNav and UpdateNavMode and selects the sleep branch.
        CushionTick(p);
        CushionHeal(p);
        ComeRoundOnCushion(p);

        PlayerControllerB owner = PlayerById(p.Owner);
        // A missing, dead or uncontrolled owner hands the following role to whoever FavoriteAlive
        // returns for this pet.
        if (owner == null || owner.isPlayerDead || !owner.isPlayerControlled)
        {
            owner = FavoriteAlive(p);
        }
        // Leader is the player actually followed, or the stored owner id when nobody could be
        // found; search tips go to Leader.
        ulong target = owner != null ? owner.actualClientId : p.Owner;
        if (target != p.Leader) { p.Leader = target; nextSend = 0f; }

        // Position logic gets disabled while the ship moves.
        bool stable = round != null && round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase;
        // nav is true only when the pet can path on the NavMesh this frame, and every GoTo call
        // below is guarded by it.
        bool nav = p.Resting ? NoNav(p) : UpdateNavMode(p, stable);

        // This is the target speed for this frame; p.Speed eases toward it further down.
        float speed = 0f;

        Transform elevator = Elevator;
        // This fires during the ship phase for any pet farther than ShipSafeRadius from the elevator, so
        // no pet is left behind.
        if (round != null && round.inShipPhase && elevator != null
            && Vector3.Distance(p.Go.transform.position, elevator.position) > ShipSafeRadius)
        {
            // Launching: anything further away is brought to the ship.
            if (p.Carried != null) { BroadcastDrop(p, p.Carried, FloorUnder(p), false); }
            // Puts the pet 1.5 m behind the elevator origin along its forward axis and marks it as
            // outside.
            PlaceAt(p, elevator.position + elevator.forward * -1.5f, false);
        }

        // The carried item is gone or was taken by someone.
        if (p.CarriedId != 0 && (p.Carried == null || p.Carried.isHeld || p.Carried.playerHeldBy != null))
        {
            // Only a player picking the item up counts as a delivery; an item that vanished or was
            // taken by an enemy is simply dropped from the pet's state.
            if (p.Carried != null && p.Carried.playerHeldBy != null)
            {
                SendTip(p.Carried.playerHeldBy.actualClientId, Tip.Delivered, 0, null);
                // A scavenge only counts once the item actually comes back.
                string key = KeyOf(p.Carried.playerHeldBy);
                // Affection is only granted when DailyLimit allows it, keyed by "give" and the
                // player's key with a limit argument of 5; XP is granted on every delivery.
                if (DailyLimit(p, "give", key, 5)) { p.AddAffection(key, 1); }
                GrantXp(p, ScrapXp(p.Carried));
            }
            // Clears the enemy-held flag the pet set while carrying, which ItemUsable would
            // otherwise keep rejecting.
            if (p.Carried != null) { p.Carried.isHeldByEnemy = false; }
            // A nonzero CarriedId is what triggers this block, so all three carry fields are
            // cleared together to keep it from firing again.
            p.Carried = null; p.CarriedRenderers = null; p.CarriedId = 0;
            p.NextSearch = Time.time + 0.6f;  // a beat before sniffing out the next one
            nextSend = 0f;
        }

        // Fetch and Collect go scavenging while the pet isn't starving.
        bool seeking = nav && (p.Command == PetCommand.Fetch || p.Command == PetCommand.Collect)
            && p.Hunger > 0;


            // Resting and fainting take precedence over every other behaviour.
            if (p.Resting)
            { speed = RestOnCushion(p, dt); }
            else if (p.Fainted)
            { Stop(p); }
        else
        {
            // First match wins: combat, then backing off, then a test target, a running grab or
            // drop action, scavenging, returning a catch to the collect point, following, and
            // finally standing still.
            if (CombatStep(p, owner, nav, dt, out float fight)) { speed = fight; }
            else if (Time.time < p.BackoffUntil & nav)
            { speed = GoTo(p, p.BackoffPoint, 0.5f, dt); }
            else if (p.TestTarget.HasValue & nav)
            { speed = GoTo(p, p.TestTarget.Value, 0.4f, dt); }
            else if (p.Action != 0)
            {
                // The pet stands still while DoAction times the grab or drop against ActionAt and
                // ActionUntil.
                Stop(p);
                DoAction(p);
            }
            else if (seeking && p.Carried == null)
            { speed = SeekItem(p, owner, dt); }
            else if (seeking && p.Carried != null && p.Command == PetCommand.Collect)
            {
                // In Collect mode the catch goes to within 0.9 m of p.Point; the drop only starts
                // once the agent has nearly stopped (below 0.05) and the pet is within 1.4 m flat
                // of the point.
                speed = GoTo(p, p.Point, 0.9f, dt);
                if (speed < 0.05f && FlatDistance(p.Go.transform.position, p.Point) < 1.4f)
                { BeginAction(p, 2); }
            }
            else if (owner != null && p.Command != PetCommand.Stay)
            {
                // Carrying means close.
                speed = FollowOwner(p, owner, nav, dt, p.Carried != null ? 1.3f : CozyPetPlugin.FollowDistance.Value);
            }
            else { Stop(p); }
        }

        // Runs after the movement choice, so a door guard overrides whatever speed was picked.
        if (DoorGuard(p)) { speed = 0f; }
        LockedDoorGiveUp(p, dt);

        if (p.Inside)
        {
            GlassDoorScan();
            // Stuck for a while: report it.
            if (p.StuckFor > 2f && !p.Resting && !p.Fainted) { StuckReport(p); }
        }
        if (p.Inside && !p.Resting && !p.Fainted && p.CarriedBy == Pet.NoCarrier)
        { TryOpenAnimatedDoor(p, owner); }

        // Exponential easing that does not depend on frame rate; at dt = 1/60 the factor is about
        // 0.154, so Speed covers roughly 15% of the gap each frame.
        p.Speed = Mathf.Lerp(p.Speed, speed, 1f - Mathf.Exp(-10f * dt));

        // Doors also open for a pet that is standing but has a path, so one waiting in front of a
        // door does not block itself.
        if (p.Inside && (p.Speed > 0.05f || (p.Agent != null && p.Agent.enabled && p.Agent.hasPath)))
        { OpenDoorsNear(p); }

        HostBubbles(p, dt);
        HostHunger(p, dt);
        // Recomputed after any teleport or reparenting done earlier in this frame.
        p.InShip = elevator != null && p.Go.transform.parent == elevator;

        // Runs last so it reads the smoothed Speed and any action or forced clip set above.
        ChooseAnim(p, dt);
    }

    /// <summary>Keep the owner close: beyond the follow distance walk, well beyond that run.
    /// Without a NavMesh the pet steps straight toward the owner or is placed next to them.</summary>
    private float FollowOwner(Pet p, PlayerControllerB owner, bool nav, float dt, float keep)
    {
        Vector3 from = p.Go.transform.position;
        Vector3 at = owner.transform.position;
        float distance = Vector3.Distance(from, at);
        float speed = 0f;
        // cross is true when owner and pet are on opposite sides of the facility entrance.
        bool cross = owner.isInsideFactory != p.Inside;

        // Without a NavMesh the pet either relocates beside the owner or steps straight toward
        // them.
        if (!nav)
        {
            bool indoors = p.Inside && !cross;
            // Over 7 m away, or on the other side of the entrance, the pet is placed next to the
            // owner instead of walking.
            if (distance > 7f || cross)
            {
                // A closed door in the way: wait behind it.
                if (indoors && ClosedDoorBetween(from, at)) { WaitBehindDoor(p); return 0f; }
                // No teleporting to an owner away from the ship while it is launching or landing.
                StartOfRound round = StartOfRound.Instance;
                Transform elevator = Elevator;
                // Checked only when a teleport is due: during the ship phase or before landing, an
                // owner farther than ShipSafeRadius from the elevator is not followed.
                if (round != null && (round.inShipPhase || !round.shipHasLanded)
                    && elevator != null && Vector3.Distance(at, elevator.position) > ShipSafeRadius)
                { Stop(p); return 0f; }
                // Inside is taken from the owner, and a carried item's isInFactory is synced to it
                // on the next line.
                PlaceAt(p, SpotNearOwner(owner), owner.isInsideFactory);
                if (p.Carried != null) { p.Carried.isInFactory = p.Inside; }
            }
            else if (distance > keep)
            {
                float wish = CozyPetPlugin.WalkSpeed.Value * SpeedMul(p);
                Vector3 want = at - from; want.y = 0f;
                // The step is capped by both the frame's walk distance and the distance to 0.8 ×
                // keep from the owner; with keep 2 and 2.5 m to go, the cap is 0.9 m, so at 4 m/s
                // and dt 0.016 the pet moves 0.064 m.
                Vector3 step = want.normalized * Mathf.Min(wish * dt, Mathf.Max(0f, want.magnitude - keep * 0.8f));
                // When something solid blocks the step, the pet waits behind the door only if a
                // closed door lies between; otherwise it just stays put.
                if (indoors && SolidAhead(p, step))
                { if (ClosedDoorBetween(from, at)) { WaitBehindDoor(p); } return 0f; }
                p.Go.transform.position = Ground(from + step, at.y);
                if (step.sqrMagnitude > 0.000001f) { Face(p, step, dt, 10f); }
                // The reported speed is step length over dt, for example 0.064 m / 0.016 s = 4
                // m/s, so ChooseAnim sees a walk.
                speed = step.magnitude / Mathf.Max(dt, 0.0001f);
            }
        }
        else if (cross)
        {
            // Owner on the other side of the entrance: go through it.
            speed = GoThroughEntrance(p, owner, dt);
        }
        else if (distance > keep)
        {
            // With a NavMesh the pet runs beyond 7 m and walks between keep and 7 m.
            float wish = (distance > 7f ? CozyPetPlugin.RunSpeed.Value : CozyPetPlugin.WalkSpeed.Value) * SpeedMul(p);
            speed = Walk(p, at, wish, owner, dt);
        }
        else
        { Stop(p); p.StuckFor = 0; }

        // A slow or stopped pet still turns gently toward the owner, at a sharpness of 3 against
        // the 10 used while stepping.
        if (speed < 0.2f) { Face(p, at - p.Go.transform.position, dt, 3f); }
        return speed;
    }

    /// <summary>Stop at whatever margin is asked — a carried shiny has to land near the owner,
    /// not three metres short of them.</summary>
    private float GoTo(Pet p, Vector3 target, float keep, float dt)
    {
        // Height is ignored, so a target on a slightly different floor level still counts as
        // reached.
        float left = FlatDistance(p.Go.transform.position, target);
        // Arriving also clears StuckFor, so standing at the goal is never reported as being stuck.
        if (left <= keep) { Stop(p); p.StuckFor = 0; return 0f; }

        bool hurried = left > 7f;
        // Beyond 7 m the pet uses the run speed; nearer, the walk speed scaled by 1.3.
        float wish = (hurried ? CozyPetPlugin.RunSpeed.Value : CozyPetPlugin.WalkSpeed.Value * 1.3f) * SpeedMul(p);

        // The agent is used without a null check; every caller reaches here only when nav is
        // true.
        NavMeshAgent agent = p.Agent;
        if (Time.time < p.DoorWaitUntil)
        {
            // Waiting at a door: stand still.
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
            return 0f;
        }
        agent.speed = wish;
        agent.isStopped = false;
        // Repaths at most every 0.5 s unless the goal has moved more than 1 m (sqrMagnitude above
        // 1), which keeps SetDestination calls rare while chasing a moving owner.
        if (Time.time >= p.NextRepath || (p.LastGoal - target).sqrMagnitude > 1f)
        {
            p.NextRepath = Time.time + 0.5f;
            p.LastGoal = target;
            agent.SetDestination(target);
        }
        // Returns the agent's actual velocity, so a blocked or still-planning agent reports a
        // speed near zero.
        return agent.velocity.magnitude;
    }

    /// <summary>From level ten a pet moves a quarter faster.</summary>
    private static float SpeedMul(Pet p)
    {
        // FindTarget's value sort uses the same threshold.
        if (p.Level < 10) { return 1f; }
        return 1.25f;
    }

    /// <summary>Walk to the nearest item nobody else wants, take it, bring it back.</summary>
    private float SeekItem(Pet p, PlayerControllerB owner, float dt)
    {
        // A target that has become unusable is dropped; the next check blacklists one chased for
        // over 25 s for 30 seconds.
        if (p.Target != null && !ItemUsable(p, p.Target)) { p.Target = null; }

        // Gave up stuck on one: blacklist it and look elsewhere.
        if (p.Target != null && Time.time - p.TargetSince > 25f)
        { blacklist[p.Target] = Time.time + 30f; p.Target = null; }

        // Searches at most once a second, and only when no target is held.
        if (p.Target == null && Time.time >= p.NextSearch)
        {
            p.NextSearch = Time.time + 1f;
            p.Target = FindTarget(p);
            p.TargetSince = Time.time;
            // The no-item tip is throttled by NoItemTipAt to once per 30 seconds.
            if (p.Target == null && Time.time >= p.NoItemTipAt)
            {
                p.NoItemTipAt = Time.time + 30f;
                // Collect mode summing up instead of lamenting.
                Tip nothing = p.Command == PetCommand.Collect && p.CollectedCount > 0
                    ? Tip.AllCollected : Tip.NoItems;
                SendTip(p.Leader, nothing, 0, null);
            }
            // After an empty search the next one waits 3 s instead of 1 s.
            if (p.Target == null) { p.NextSearch = Time.time + 3f; }
        }

        if (p.Target == null)
        {
            // Nothing reachable: keep the owner company instead of sniffing in a corner.
            if (owner == null) { return 0f; }
            // Called with nav true because reaching this point requires nav.
            return FollowOwner(p, owner, true, dt, CozyPetPlugin.FollowDistance.Value);
        }

        // Reach grows with the pet's size.
        Vector3 at = p.Target.transform.position;
        // With Scale 1 the reach is 0.9 m; with Scale 2 it is 1.45 m.
        float reach = 0.55f * p.Scale + 0.35f;
        float distance = FlatDistance(p.Go.transform.position, at);
        // The item must also be within 1.2 m vertically, so scrap on a floor above or below is not
        // grabbed.
        if (distance <= reach && Mathf.Abs(p.Go.transform.position.y - at.y) < 1.2f)
        {
            Stop(p);
            // dt 1 with sharpness 50 gives a slerp factor of about 1, so the pet snaps to face the
            // item.
            Face(p, at - p.Go.transform.position, 1f, 50f);
            BeginAction(p, 1);   // the grab lands mid-animation, not on frame 0
            return 0f;
        }

        // Stopping at 0.7 × reach leaves margin so the next frame's reach check passes.
        return GoTo(p, at, reach * 0.7f, dt);
    }

    /// <summary>
    /// Starts a grab (1) or drop (2); DoAction performs the effect at ActionAt and ends the action
    /// at ActionUntil.
    /// </summary>
    private void BeginAction(Pet p, int action)
    {
        p.Action = action;
        // From level ten the pet handles items faster.
        float hurry = p.Level >= 10 ? 1.6f : 1.2f;
        // Below level 10: grab at 0.5 / 1.2 ≈ 0.42 s, finished at 0.83 s; from level 10: 0.31 s
        // and 0.625 s.
        p.ActionAt = Time.time + (action == 1 ? 0.5f : 0.48f) / hurry;
        p.ActionUntil = Time.time + 1f / hurry;
        p.Anim = byte.MaxValue;                    // force a replication on the next ChooseAnim
        p.SetAnim(action == 1 ? "PickUp" : "PutDown");
    }

    private void DoAction(Pet p)
    {
        // Zeroing ActionAt right after it fires makes the effect happen once per action.
        if (p.ActionAt > 0 && Time.time >= p.ActionAt)
        {
            p.ActionAt = 0f;
            if (p.Action == 1)
            {
                GrabbableObject item = p.Target;
                // The item is checked again because another pet or a player may have taken it
                // during the animation.
                if (item != null && ItemUsable(p, item))
                {
                    AttachLocal(p, item, item.NetworkObjectId);
                    nextSend = 0f;
                }
                // Target is cleared whether or not the grab succeeded.
                p.Target = null;
            }
            else if (p.Action == 2 && p.Carried != null)
            {
                // The drop spot is p.Point offset by up to ±0.6 m on x and z, snapped to the
                // NavMesh within 1.5 m, then grounded.
                Vector3 rest = p.Point + new Vector3((float)rng.NextDouble() - 0.5f, 0f,
                    (float)rng.NextDouble() - 0.5f) * 1.2f;
                if (NavMesh.SamplePosition(rest, out NavMeshHit sample, 1.5f, NavMesh.AllAreas))
                { rest = sample.position; }
                rest = Ground(rest, p.Point.y);
                // Collect mode earns ScrapXp at each drop, just as a player delivery does.
                GrantXp(p, ScrapXp(p.Carried));
                // The ship-room flag is computed from the final drop position.
                BroadcastDrop(p, p.Carried, rest, IsInShipRoom(rest));
                p.CollectedCount++;
                SendTip(p.Leader, Tip.Collected, 0, null);
                nextSend = 0f;
            }
        }
        // NextSearch 0 lets the next search run on the very next frame.
        if (Time.time >= p.ActionUntil) { p.Action = 0; p.NextSearch = 0f; }
    }

    internal static float SearchRange(int level)
    {
        // Levels are clamped to 1..10 before indexing: level 0 reads entry 0 and level 15 reads
        // entry 9.
        return SearchRangeByLevel[Mathf.Clamp(level, 1, 10) - 1];
    }
    private GrabbableObject FindTarget(Pet p)
    {
        // The scene-wide object scan is shared by all pets and refreshed at most every 1.5 s.
        if (Time.time >= nextItemScan)
        {
            nextItemScan = Time.time + 1.5f;
            itemCache = FindObjectsOfType<GrabbableObject>();
        }
        // searchCands is reused between calls to avoid allocating a list each search.
        List<GrabbableObject> candidates = searchCands;
        candidates.Clear();
        Vector3 pos = p.Go.transform.position;
        float range = SearchRange(p.Level);
        foreach (GrabbableObject item in itemCache)
        {
            if (!ItemUsable(p, item)) { continue; }
            if (Vector3.Distance(pos, item.transform.position) > range) { continue; }
            candidates.Add(item);
        }
        // High-level pets go for value first; the rest take the nearest.
        if (p.Level >= 10)
        { candidates.Sort((a, b) => b.scrapValue.CompareTo(a.scrapValue)); }
        else
        {
            // Sorts by straight-line distance, which is cheaper than path length.
            candidates.Sort((a, b) => Vector3.Distance(pos, a.transform.position)
                .CompareTo(Vector3.Distance(pos, b.transform.position)));
        }

        // The path object is created once and reused.
        NavMeshPath path = searchPath ?? (searchPath = new NavMeshPath());
        int tried = 0;
        foreach (GrabbableObject c in candidates)
        {
            // At most seven candidates are path-tested, because the break happens when tried
            // reaches 7.
            if (tried++ > 6) { break; }
            // Scrap with no NavMesh within 1.2 m, or with no complete path, is blacklisted for 20
            // s so later searches skip it.
            if (!NavMesh.SamplePosition(c.transform.position, out NavMeshHit hit, 1.2f, NavMesh.AllAreas))
            { blacklist[c] = Time.time + 20f; continue; }
            if (p.Agent.CalculatePath(hit.position, path) && path.status == NavMeshPathStatus.PathComplete)
            { return c; }
            blacklist[c] = Time.time + 20f;
        }
        return null;
    }

    private bool ItemUsable(Pet p, GrabbableObject it)
    {
        // The checks run from cheapest to costliest, ending with the loop over other pets.
        if (it == null || !it.gameObject.activeInHierarchy || it.itemProperties == null) { return false; }
        if (!it.itemProperties.isScrap) { return false; }
        if (it.isHeld || it.isHeldByEnemy || it.playerHeldBy != null) { return false; }
        // An item with a parent object stays where the game put it.
        if (it.parentObject != null) { return false; }
        // Already in the ship.
        if (it.isInShipRoom || it.isInElevator) { return false; }
        // Scrap is only taken on the pet's own side of the facility entrance.
        if (it.isInFactory != p.Inside) { return false; }
        if (!CanCarry(p.Level, it.itemProperties)) { return false; }
        // A blacklist entry lapses once its expiry time has passed.
        if (blacklist.TryGetValue(it, out float bad) && Time.time < bad) { return false; }
        // Collect mode parks each catch on a point; what already lies there is nothing new.
        if (p.Command == PetCommand.Collect && p.HasPoint
            && FlatDistance(it.transform.position, p.Point) < 2.5f) { return false; }
        // Two pets never chase the same scrap.
        foreach (Pet other in pets.Values)
        {
            if (other == p) { continue; }
            // Both other pets' targets and their carried items count as claimed.
            if (other.Target == it || other.Carried == it) { return false; }
        }
        return true;
    }

    internal static bool CanCarry(int level, Item props)
    {
        // Two-handed items need level 5; others need level 3, unless their weight is at most
        // 1.115, which any level can carry.
        if (props.twoHanded) { return level >= 5; }
        return level > 2 || props.weight <= 1.115f;
    }

    private static bool IsInShipRoom(Vector3 pos)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null) { return false; }

        // Any exception reading the bounds is swallowed and the distance fallback below is used.
        try
        {
            if (round.shipInnerRoomBounds != null)
            {
                return round.shipInnerRoomBounds.bounds.Contains(pos);
            }
        }
        catch
        { }

        // The fallback treats anything within 6 m of the elevator origin as inside the ship room.
        if (round.elevatorTransform != null)
        { return Vector3.Distance(pos, round.elevatorTransform.position) < 6f; }
        return false;
    }

    /// <summary>Just ahead of the pet on its own ground: where it lays down what it carried.</summary>
    private static Vector3 FloorUnder(Pet p)
    {
        Vector3 ahead = p.Go.transform.position + p.Go.transform.forward * 0.4f * p.Scale;
        return Ground(ahead, p.Go.transform.position.y);
    }


    /// <summary>Pick the clip and ask the replication step to show it.</summary>
    private void ChooseAnim(Pet p, float dt)
    {
        // Clips are chosen in this order: carried, fainted, resting, forced, running action,
        // moving, carrying, staying, held gesture, idle.
        if (p.CarriedBy != Pet.NoCarrier)
        {
            p.SetAnim(CarryPoses.For(p.Species).ClipFor(p.Species));
            return;
        }

        if (p.Fainted)
        {
            p.SetAnim("Death");
            return;
        }

        if (p.Resting && p.BedWalk)
        {
            ResetIdle(p);
            p.SetAnim("Walk");   // settling onto the cushion: curled only once it's stopped
            return;
        }
        if (p.Resting) { p.SetAnim(p.Species == PetSpecies.Cat ? "LoafSleep" : "Sleep"); return; }

        if (p.ForcedUntil > Time.time && p.ForcedClip != null)
        { p.SetAnim(p.ForcedClip); return; }   // held until the forced time runs out

        // Returning without SetAnim keeps the PickUp or PutDown clip set by BeginAction.
        if (p.Action != 0) { return; } // the action plays its own clip

        bool carrying = p.Carried != null;
        // Running starts above 1.35 × the walk speed; walking starts above 0.25.
        if (p.Speed > CozyPetPlugin.WalkSpeed.Value * 1.35f)
        { ResetIdle(p); p.SetAnim(carrying ? "CarryRun" : "Run"); return; }
        if (p.Speed > 0.25f)
        { ResetIdle(p); p.SetAnim(carrying ? "CarryWalk" : "Walk"); return; }

        if (carrying)
        { ResetIdle(p); p.SetAnim("Idle"); return; }

        // Stay steps through a sit for under 20 s, lying down for under 45 s, and sleep after
        // that.
        if (p.Command == PetCommand.Stay)
        {
            p.StayTimer += dt;
            if (p.StayTimer < 20f) { p.SetAnim("Sit"); }
            else if (p.StayTimer < 45f) { p.SetAnim("LieDown"); }
            else { p.SetAnim(p.Species == PetSpecies.Cat ? "LoafSleep" : "Sleep"); }
            return;
        }

        if (p.HoldUntil > Time.time && p.HoldClip != null)
        { p.SetAnim(p.HoldClip); return; }

        p.IdleTimer += dt;
        // Every 7 to 16 s an idle pet plays a random peaceful gesture and holds it for its
        // duration.
        if (p.IdleTimer > p.IdleNext)
        {
            (string, float) pick = (p.Species == PetSpecies.Cat ? PetAssets.CatPeaceful : PetAssets.DogPeaceful)[rng.Next((p.Species == PetSpecies.Cat ? PetAssets.CatPeaceful : PetAssets.DogPeaceful).Length)];
            // At Hunger 30 or below, the gesture is replaced 60% of the time by a 3.5 s Hungry
            // clip.
            if (p.Hunger <= 30 && rng.NextDouble() < 0.6) { pick = ("Hungry", 3.5f); }   // begs as the stomach empties
            // A positive length in the table wins; otherwise the model's clip duration is used, or
            // 2.5 s when there is no model.
            float hold = pick.Item2 > 0f ? pick.Item2 : (p.Model != null
                ? p.Model.ClipDuration(pick.Item1) : 2.5f);
            p.HoldClip = pick.Item1;
            p.HoldUntil = Time.time + hold;
            p.IdleTimer = 0f;
            p.IdleNext = 7f + (float)rng.NextDouble() * 9f;
            p.SetAnim(pick.Item1);
        }
        else
        { p.SetAnim("Idle"); }
    }

    /// <summary>
    /// Called whenever the pet moves, so idle gestures and the stay timers start over.
    /// </summary>
    private static void ResetIdle(Pet p)
    {
        p.IdleTimer = 0f;
        p.HoldUntil = 0f;   // moving cancels any gesture still held
        p.StayTimer = 0f;   // settle-and-sleep timer restarts from zero once the pet moves
    }

    private static void Stop(Pet p)
    {
        // The agent is only touched when it is enabled and on the NavMesh.
        if (p.Agent != null && p.Agent.enabled && p.Agent.isOnNavMesh)
        {
            p.Agent.isStopped = true;
            p.Agent.velocity = Vector3.zero;
        }
    }

    private static void Face(Pet p, Vector3 dir, float dt, float sharp)
    {
        dir.y = 0f;
        // The direction is flattened first, so the pet only yaws; near-zero directions are
        // ignored.
        if (dir.sqrMagnitude < 0.0001f) { return; }
        Quaternion target = Quaternion.LookRotation(dir.normalized, Vector3.up);
        // With sharpness 10 at dt 1/60 the factor is about 0.15 per frame.
        p.Go.transform.rotation = Quaternion.Slerp(p.Go.transform.rotation, target, 1f - Mathf.Exp(-sharp * dt));
    }

    /// <summary>
    /// Whether the pet can walk on the NavMesh this frame; false means it moves without paths.
    /// </summary>
    private bool UpdateNavMode(Pet p, bool stable)
    {
        NavMeshAgent agent = p.Agent;
        Transform elevator = Elevator;

        // While the ship moves, pathing is off and a pet within 16 m of the elevator is parented
        // to it so it rides along.
        if (!stable)
        {
            if (agent != null && agent.enabled) { agent.enabled = false; }
            // Riding in the ship: stick to the moving floor instead of drifting off it.
            if (elevator != null && p.Go.transform.parent != elevator
                && Vector3.Distance(p.Go.transform.position, elevator.position) < 16f)
            { p.Go.transform.SetParent(elevator, true); }
            return false;
        }

        // An agent already placed on the NavMesh is kept as it is.
        if (agent != null && agent.enabled && agent.isOnNavMesh) { return true; }
        if (agent != null && TryPutOnNavMesh(p, agent)) { return true; }

        // Nothing anywhere near: never leave it on a dead agent.
        if (agent != null && agent.enabled) { agent.enabled = false; }
        // The warning is logged once per pet, and a later successful placement removes the id so a
        // fresh failure logs again.
        if (navMissLogged.Add(p.Id))
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Pet #" + p.Id + " found no NavMesh at " + p.Go.transform.position.ToString("0.0")
                + " (inside=" + p.Inside + ", agent types " + NavMesh.GetSettingsCount()
                + "); it walks without paths and will not pass closed doors.");
        }
        return false;
    }

    private bool TryPutOnNavMesh(Pet p, NavMeshAgent agent)
    {
        // Placement is retried at most every 0.5 s per pet.
        if (nextNavTry.TryGetValue(p.Id, out float when) && Time.time < when) { return false; }
        nextNavTry[p.Id] = Time.time + 0.5f;
        Vector3 at = p.Go.transform.position;

        int types = NavMesh.GetSettingsCount();
        // Tries a 1.5 m radius and then 4 m; for each, the agent's current type first (index -1),
        // then every other registered type.
        foreach (float reach in new[] { 1.5f, 4f })
        {
            for (int index = -1; index < types; index++)
            {
                int id = index < 0 ? agent.agentTypeID : NavMesh.GetSettingsByIndex(index).agentTypeID;
                // Skips the current type, which index -1 already tried.
                if (index >= 0 && id == agent.agentTypeID) { continue; }

                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = id, areaMask = NavMesh.AllAreas };
                if (!NavMesh.SamplePosition(at, out NavMeshHit hit, reach, filter)) { continue; }

                if (agent.agentTypeID != id)
                {
                    // The agent is disabled before its agent type is changed.
                    if (agent.enabled) { agent.enabled = false; }
                    agent.agentTypeID = id;
                    if (navTypeLogged.Add(p.Id + ":" + id))
                    { CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " uses NavMesh agent type '" + NavMesh.GetSettingsNameFromID(id) + "' here."); }
                }
                // The pet is reparented to this component, which detaches it from the elevator.
                if (p.Go.transform.parent != transform) { p.Go.transform.SetParent(transform, true); }
                p.Go.transform.position = hit.position;
                agent.enabled = true;
                agent.Warp(hit.position);
                // Success is judged by isOnNavMesh after the warp, not by the sample alone.
                if (agent.isOnNavMesh)
                {
                    navMissLogged.Remove(p.Id);
                    return true;
                }
            }
        }
        return false;
    }

    private static Vector3 SpotNearOwner(PlayerControllerB owner)
    {
        Transform at = owner.transform;
        Vector3 eye = at.position + Vector3.up * 1.4f;
        // A mask of -1 (all layers) is used when there is no round.
        int ground = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        // Spots are tried in order: ahead-right, ahead-left, right, left, farther ahead, then
        // behind.
        foreach (Vector3 guess in new[] { at.forward * 1.6f + at.right * 0.5f, at.forward * 1.6f - at.right * 0.5f,
            at.right * 1.4f, -at.right * 1.4f, at.forward * 2.6f, -at.forward * 1.3f })
        {
            Vector3 spot = at.position + guess;
            if (NavMesh.SamplePosition(spot, out NavMeshHit hit, 1f, NavMesh.AllAreas)) { spot = hit.position; }
            else { spot = Ground(spot, at.position.y); }
            if (Mathf.Abs(spot.y - at.position.y) > 1.5f) { continue; }   // not at the owner's level
            // Rejects spots the owner's eye point, 1.4 m up, cannot see because level geometry is
            // in the way.
            if (Physics.Linecast(eye, spot + Vector3.up * 0.3f, ground, QueryTriggerInteraction.Ignore)) { continue; }
            return spot;
        }
        // When no candidate passes, the pet goes 1.2 m straight ahead of the owner.
        return at.position + at.forward * 1.2f;
    }

    private void PlaceAt(Pet p, Vector3 target, bool inside)
    {
        // Inside and Target are reset even when only the fallback placement works.
        p.Inside = inside;
        p.Target = null;

        NavMeshAgent agent = p.Agent;
        bool placed = false;
        // A warp counts only if it returns true and the transform actually ends within 2 m of the
        // sampled point.
        if (agent != null && agent.enabled && NavMesh.SamplePosition(target, out NavMeshHit hit, 4f, NavMesh.AllAreas))
        { placed = agent.Warp(hit.position) && Vector3.Distance(p.Go.transform.position, hit.position) < 2f; }
        if (!placed)
        {
            if (agent != null && agent.enabled) { agent.enabled = false; }
            // The fallback keeps a pet that is on the elevator parented there; otherwise it is
            // reparented to this component.
            if (p.Go.transform.parent != transform && p.Go.transform.parent != Elevator)
            { p.Go.transform.SetParent(transform, true); }
            p.Go.transform.position = Ground(target, target.y);
        }
        CozyPetPlugin.Log.LogInfo("[CozyPet] Teleport pet #" + p.Id + " to " + p.Go.transform.position
            + " inside=" + inside + " nav=" + placed);
    }

    /// <summary>
    /// 10 plus half the scrap value, capped at 80: a scrap value of 40 gives 10 + 20,
    /// and a null item gives 0.
    /// </summary>
    private static int ScrapXp(GrabbableObject item)
    { return item == null ? 0 : Mathf.Clamp(10 + item.scrapValue / 2, 10, 80); }

    /// <summary>Adds XP. On a level-up the pet plays its fanfare unless it is busy, and the owner
    /// and the leader (when that is someone else) hear about it.</summary>
    private void GrantXp(Pet p, int amount)
    {
        int level = p.AddXp(amount);
        // MarkDirty receives whether a level was gained.
        MarkDirty(level > 0);
        if (level <= 0)
        { return; }

        // The target is dropped because the new level can change search range, carry limits and
        // sort order.
        p.RefreshScan(true);
        p.Target = null;
        // During a grab or drop the fanfare is skipped so the action's clip is not cut off.
        if (p.Action == 0)
        {
            p.ForcedClip = "LevelUp";
            // The forced clip lasts the LevelUp clip length (1.4 s without a model) plus 0.2 s.
            p.ForcedUntil = Time.time + (p.Model != null ? p.Model.ClipDuration("LevelUp") : 1.4f) + 0.2f;
            p.Anim = byte.MaxValue;           // force a replication
            p.SetAnim("LevelUp");
        }
        // Species value 0 selects the dog tip and any other value the cat tip.
        SendTip(p.Owner, p.Species == PetSpecies.Dog ? Tip.LevelUpDog : Tip.LevelUpCat,
            (byte)p.Level, p);
        if (p.Leader != p.Owner)
        { SendTip(p.Leader, p.Species == PetSpecies.Dog ? Tip.LevelUpDog : Tip.LevelUpCat, (byte)p.Level, p); }
        nextSend = 0f;
    }

    /// <summary>Stable per character: the Steam id, or the player name when there is none.</summary>
    internal static string KeyOf(PlayerControllerB pl)
    {
        // KeyOf returns an empty string for null; ResolveOwner skips pets whose OwnerKey is empty.
        if (pl == null) { return ""; }
        // A player with Steam id 0 gets "name:" followed by their username.
        return pl.playerSteamId != 0 ? ("" + pl.playerSteamId) : ("name:" + pl.playerUsername);
    }

    /// <summary>Find the current client id for this pet's owner when it no longer matches the owner's key.</summary>
    private static void ResolveOwner(Pet p)
    {
        // Returns early when the player at the stored id still matches the key.
        if (string.IsNullOrEmpty(p.OwnerKey)) { return; }
        PlayerControllerB current = PlayerById(p.Owner);
        if (current != null && KeyOf(current) == p.OwnerKey) { return; }

        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) { return; }
        // Only controlled players are matched; if none matches, Owner stays as it was.
        foreach (PlayerControllerB pl in round.allPlayerScripts)
        {
            if (pl == null || !pl.isPlayerControlled) { continue; }
            if (KeyOf(pl) != p.OwnerKey) { continue; }
            p.Owner = pl.actualClientId;
            p.RefreshScan(true);
            return;
        }
    }
}
