/*
 * Runs each pet's reaction to nearby monsters and its rest on ship cushions. CombatStep is the
 * per-pet combat step. It rescans for the nearest foe every quarter second and keeps that foe
 * lured through LureFoe and ReleaseFoe. It applies the foe's hits through DamagePet, which calls
 * FaintPet at zero HP; RevivePet undoes a faint. Cats and wounded dogs then flee toward points
 * scored by PickFleeTarget, while healthy dogs run a bark, approach, bite and circle cycle. On the
 * cushion side, Cushions caches usable cushions, CushionPressed turns a press into a request, and
 * RestRequest and CushionTick pick a pet and hand it to LieDown. State changes call MarkDirty and
 * zero nextSend.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns true when combat steered the pet this step, with speed set by Walk, or 0 when
        /// the pet stopped. False means combat did not steer it.
        /// </summary>
        bool CombatStep(Pet p, PlayerControllerB owner, bool nav, float dt,
                        out float speed)
        {
            speed = 0f;
            var round = StartOfRound.Instance;
            // Combat is off before landing, in orbit, without navigation, or while the pet rests
            // or has fainted. A foe lured earlier is released so it stops heading for the pet.
            if (!nav || round == null || !round.shipHasLanded || round.inShipPhase
                || p.Resting || p.Fainted)
            {
                if (p.LuredFoe != null) ReleaseFoe(p);
                return false;
            }
            bool cat = p.Species == PetSpecies.Cat;

            // The foe search is throttled to four times a second. While afraid, the radius widens
            // to 26 for cats and 21 for dogs, so a fleeing pet keeps tracking what it runs from;
            // otherwise the radius is 14.
            if (Time.time >= p.NextCombatScan)
            {
                p.NextCombatScan = Time.time + 0.25f;
                p.Foe = NearestFoe(p, p.Afraid
                    ? (cat ? 26f : 21f)
                    : 14f);
            }
            var foe = p.Foe;
            // A missing or dead foe ends fear and frees any lured enemy.
            if (foe == null || foe.isEnemyDead)
            {
                p.Foe = null; p.Afraid = false; p.SafeSince = 0f;
                if (p.LuredFoe != null) ReleaseFoe(p);
                return false;
            }

            var myPos = p.Go.transform.position;
            var fpos = foe.transform.position;
            float fd = FlatDistance(fpos, myPos);

            // Luring runs every step a foe exists, for fleeing and fighting pets alike.
            LureFoe(p, foe, fd);

            var et = foe.enemyType;
            bool notKillable = et != null && !et.canDie;
            // A dog counts as wounded against an enemy type that cannot die, or when below the
            // DogFleeAt fraction of MaxHp. The MaxHp > 0 check keeps a pet with no max from ever
            // counting as hurt this way.
            bool woundedDog = !cat && (notKillable || (p.MaxHp > 0 && p.Hp < p.MaxHp * DogFleeAt));
            float hitRange = cat ? CatHitRange : (woundedDog ? DogFleeHitRange : DogHitRange);
            // The foe hurts the pet only inside hitRange and only after a cooldown of 1.2 s for
            // cats and 1.0 s for dogs. A dodge roll can skip the hit.
            if (fd < hitRange && Time.time >= p.NextDamage)
            {
                p.NextDamage = Time.time + (cat ? 1.2f : 1.0f);
                if (rng.NextDouble() < (cat ? CatDodge : DogDodge))
                    CozyPetPlugin.Log.LogInfo("[CozyPet] " + (cat ? "Cat" : "Dog")
                        + " #" + p.Id + " dodged " + FoeName(foe) + ".");
                else
                {
                    FoeAttackFx(foe, p);
                    DamagePet(p, cat ? CatDamage : DogDamage, FoeName(foe));
                    // If that hit made the pet faint, stop here and report the step as handled.
                    if (p.Fainted) return true;
                }
            }

            bool wantsFlight = cat || woundedDog;
            // A dog that is no longer wounded drops fear here and falls through to the fight code.
            if (!(cat || woundedDog)) p.Afraid = false;
            if (wantsFlight)
            {
                float notice = cat ? CatNotice : DogFleeNotice;
                float safeFar = cat ? CatSafeFar : DogSafeFar;
                // Fear starts only inside the notice range (CatNotice for cats, 6 for dogs). Once
                // afraid, the pet keeps fleeing until it is past safeFar, which is wider, so it
                // does not flip between states at one distance.
                if (!p.Afraid)
                {
                    if (fd > notice) return false;
                    p.Afraid = true; p.SafeSince = 0f;
                    // Zeroing NextFleePick and FleeDir forces a fresh flee target on this very
                    // step, with no heading bias from an earlier flight.
                    p.NextFleePick = 0f; p.FleeDir = Vector3.zero;
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " runs away from " + FoeName(foe)
                        + (cat ? " (cat sprint)." : (notKillable
                            ? " (dog: it cannot be killed)."
                            : " (hurt dog, HP " + p.Hp + "/" + p.MaxHp + ").")));
                    if (!cat)
                    {
                        SetBubble(p, PetBubble.Hurt, 2.5f);
                        p.Anim = 255;
                        p.SetAnim("ScaredFlee");
                    }
                }

                if (fd < safeFar)
                {
                    p.SafeSince = 0f;
                    // A new target is picked when the timer runs out, when the pet is within 1.2 m
                    // of the target, or when the target is not clearly farther from the foe than
                    // from the pet. Example: a target 5 m from the pet and 5.5 m from the foe
                    // gives 5.5 < 6, so it is replaced.
                    if (Time.time >= p.NextFleePick
                        || FlatDistance(myPos, p.FleeTarget) < 1.2f
                        || FlatDistance(p.FleeTarget, fpos) < FlatDistance(p.FleeTarget, myPos) + 1.0f)
                    {
                        p.NextFleePick = Time.time + (cat ? 2.5f : 3.0f);
                        p.FleeTarget = PickFleeTarget(p, fpos, cat, owner);
                        var away = p.FleeTarget - myPos; away.y = 0f;
                        if (away.sqrMagnitude > 0.01f) p.FleeDir = away.normalized;
                    }
                    // These timers are refreshed on every fleeing step, so they lapse within a
                    // second of the flight ending.
                    p.FleeUntil = Time.time + 1.0f;
                    p.ForcedClip = "ScaredFlee";
                    p.ForcedUntil = Time.time + 0.4f;
                    float fleeSpeed = CozyPetPlugin.RunSpeed.Value
                        * (cat ? CatFleeMul : DogFleeMul) * SpeedMul(p);
                    speed = Walk(p, p.FleeTarget, fleeSpeed, owner, dt);
                    return true;
                }
                // SafeSince marks the first step spent beyond safeFar.
                if (p.SafeSince <= 0f) p.SafeSince = Time.time;
                bool ownerSafe = owner != null && !owner.isPlayerDead
                    && FlatDistance(owner.transform.position, fpos) < safeFar;
                // Past safeFar, the pet waits and watches the foe if it is within safeFar + 8 and
                // either the living owner is within safeFar of the foe or less than 2.5 s have
                // passed. Example: a cat with safeFar 18, foe 22 m away, owner 30 m from the foe,
                // after 3 s: fear ends and false is returned.
                if (fd < safeFar + 8f
                    && (ownerSafe || Time.time - p.SafeSince < 2.5f))
                {
                    Stop(p);
                    Face(p, fpos - myPos, dt, 6f);
                    return true;
                }
                if (p.Afraid)
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " is safe from "
                        + FoeName(foe) + " and comes back.");
                p.Afraid = false; p.SafeSince = 0f;
                return false;
            }

            // A dog also engages a foe farther than 6 m when that foe is within 5 m of the living
            // owner and the dog is within 12 m of the owner.
            bool guarding = owner != null && !owner.isPlayerDead
                && FlatDistance(fpos, owner.transform.position) < 5f
                && FlatDistance(myPos, owner.transform.position) < 12f;
            if (fd > 6f && !guarding) return false;

            // The dog barks only at foes more than 3.5 m away and at most once per 8 s. Setting
            // DogPhase to 0 cancels any circling.
            if (fd > 3.5f && Time.time - p.BarkedAt > 8f)
            {
                p.BarkedAt = Time.time; p.DogPhase = 0;
                p.ForcedClip = "Alert"; p.ForcedUntil = Time.time + 0.8f;
                p.Anim = 255; p.SetAnim("Alert");
                SetBubble(p, PetBubble.Angry, 2f);
                CozyPetPlugin.Log.LogInfo("[CozyPet] Dog #" + p.Id + " barks at " + FoeName(foe) + ".");
                Stop(p);
                return true;
            }
            // While the 0.8 s Alert clip runs, the dog holds still and turns toward the foe.
            if (p.ForcedUntil > Time.time && p.ForcedClip == "Alert")
            {
                Stop(p); Face(p, fpos - myPos, dt, 8f);
                return true;
            }

            float cruise = CozyPetPlugin.RunSpeed.Value * SpeedMul(p);
            // Phase 1 is the retreat after a bite. It lasts until PhaseUntil or until the foe is
            // more than 6 m away, then falls back to approaching.
            if (p.DogPhase == 1)
            {
                if (Time.time < p.PhaseUntil && fd < 6f)
                {
                    // On reaching the retreat point, the next one is 3.2 m behind the foe-to-dog
                    // line and 1.6 m to the CircleSide side, snapped to the NavMesh within 1.5 m.
                    // If snapping fails, the old point is kept.
                    if (FlatDistance(myPos, p.RetreatTarget) < 0.6f)
                    {
                        var backward = myPos - fpos;
                        backward.y = 0f;
                        if (backward.sqrMagnitude < 0.01f) backward = -p.Go.transform.forward;
                        var side = Vector3.Cross(Vector3.up, backward.normalized) * p.CircleSide;
                        if (NavMesh.SamplePosition(
                            fpos + (backward.normalized * 3.2f + side * 1.6f),
                            out var rhit, 1.5f, NavMesh.AllAreas))
                            p.RetreatTarget = rhit.position;
                    }
                    speed = Walk(p, p.RetreatTarget, cruise * 0.8f, owner, dt);
                    if (fd < 2.6f) Face(p, fpos - myPos, dt, 6f);
                    return true;
                }
                p.DogPhase = 0;
            }
            // Beyond 1.45 m the dog closes in at cruise speed; nearer, it stops
            // and bites.
            if (fd > 1.45f)
            {
                speed = Walk(p, fpos, cruise, owner, dt);
                return true;
            }

            Stop(p);
            Face(p, fpos - myPos, dt, 14f);
            // Bites come every 1.4 s, and the forced Attack clip is capped at 0.5 s.
            if (Time.time >= p.NextAttack)
            {
                p.NextAttack = Time.time + 1.4f;
                p.ForcedClip = "Attack";
                p.ForcedUntil = Time.time + (p.Model != null
                    ? Mathf.Min(0.5f, p.Model.ClipDuration("Attack")) : 0.5f);
                p.Anim = 255; p.SetAnim("Attack");

                p.BiteCount++;
                // Only every hitEvery-th bite calls HitEnemy. That is every bite at level
                // 10 or above, every second bite from level 5, and every third bite
                // otherwise. Example: a level 3 dog lands a real hit on bites 3, 6 and 9.
                int hitEvery = p.Level >= 10 ? 1 : p.Level >= 5 ? 2 : 3;
                bool bigHit = (p.BiteCount % hitEvery) == 0;
                bool hurt = bigHit && HitEnemy(foe, fpos - myPos);
                CozyPetPlugin.Log.LogInfo("[CozyPet] Dog #" + p.Id + " bites " + FoeName(foe)
                    + (bigHit ? (hurt ? " (1 hit)." : " (could not hurt it).") : " (nip, no damage)."));

                // After each bite the dog picks a spot 3.4 m from the foe on its own side, turned
                // 40° toward a random side and snapped within 1.5 m. If that fails it tries
                // straight back within 2 m, and otherwise it stays where it is.
                var away = myPos - fpos;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -p.Go.transform.forward;
                p.CircleSide = rng.NextDouble() < 0.5 ? -1f : 1f;
                var side = Quaternion.Euler(0f, 40f * p.CircleSide, 0f)
                    * away.normalized * 3.4f;
                Vector3 spot = myPos;
                if (NavMesh.SamplePosition(fpos + side, out var hit, 1.5f, NavMesh.AllAreas))
                    spot = hit.position;
                else if (NavMesh.SamplePosition(fpos + away.normalized * 3.4f,
                    out var backHit, 2f, NavMesh.AllAreas))
                    spot = backHit.position;
                p.RetreatTarget = spot;
                p.DogPhase = 1;
                // The retreat lasts 0.5 s plus 0.9 to 1.6 s scaled by level plus up to 0.5 s at
                // random. Level 1 gives 1.4 to 1.9 s and level 10 gives 2.1 to 2.6 s; Lerp clamps,
                // so levels beyond 10 act as 10.
                p.PhaseUntil = Time.time + 0.5f
                    + Mathf.Lerp(0.9f, 1.6f, (p.Level - 1) / 9f)
                    + (float)rng.NextDouble() * 0.5f;
            }
            return true;
        }

        /// <summary>
        /// Returns the best-scoring reachable flee point. If no candidate passes, it falls back to
        /// a point 6 m straight away from the foe, snapped within 3 m.
        /// </summary>
        Vector3 PickFleeTarget(Pet p, Vector3 foePos, bool cat, PlayerControllerB owner)
        {
            var me = p.Go.transform.position;
            var away = me - foePos; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -p.Go.transform.forward;
            away.Normalize();

            var desired = me + away * 6f;
            if (NavMesh.SamplePosition(desired, out var dh, 3f, NavMesh.AllAreas))
                desired = dh.position;

            // The NavMeshPath is created once and reused across calls.
            if (fleePath == null) fleePath = new NavMeshPath();
            float step = cat ? 12f : 8f;
            // Candidates fan out from the away direction. Cats use 11 rays 25° apart reaching 12
            // m, covering ±125°. Dogs use 5 rays 30° apart reaching 8 m, covering ±60°.
            int fan = cat ? 11 : 5;
            float spread = cat ? 25f : 30f;
            float best = float.MinValue;
            var cands = new List<Vector3>();
            for (int i = 0; i < fan; i++)
            {
                float a = -(fan - 1) * 0.5f * spread + i * spread;
                var dir = Quaternion.Euler(0f, a, 0f) * away;
                if (NavMesh.SamplePosition(me + dir * step, out var hit, 3f, NavMesh.AllAreas))
                    cands.Add(hit.position);
            }
            var ownerSpot = Vector3.zero;
            bool haveOwnerSpot = false;
            // A cat may also run to a spot 3 m past its living owner on the side away from the
            // foe. This applies only when the owner is more than 2 m farther from the foe than the
            // cat.
            if (cat && owner != null && !owner.isPlayerDead)
            {
                var o = owner.transform.position;
                var oa = o - foePos; oa.y = 0f;
                if (oa.sqrMagnitude > 0.01f && FlatDistance(o, foePos) > FlatDistance(me, foePos) + 2f
                    && NavMesh.SamplePosition(o + oa.normalized * 3f, out var oh, 3f, NavMesh.AllAreas))
                {
                    ownerSpot = oh.position; haveOwnerSpot = true;
                    cands.Add(ownerSpot);
                }
            }

            foreach (var c in cands)
            {
                // Only candidates with a complete path count.
                if (!NavMesh.CalculatePath(me, c, NavMesh.AllAreas, fleePath)) continue;
                if (fleePath.status != NavMeshPathStatus.PathComplete) continue;
                float minDist = float.MaxValue, path = 0f;
                var corners = fleePath.corners;
                for (int i = 0; i < corners.Length; i++)
                {
                    minDist = Mathf.Min(minDist, FlatDistance(corners[i], foePos));
                    if (i > 0) path += Vector3.Distance(corners[i - 1], corners[i]);
                }
                // A path is rejected if any corner comes more than 1.5 m closer to the foe than
                // the pet is now, which drops routes that run past the foe.
                if (minDist < FlatDistance(me, foePos) - 1.5f) continue;
                var to = c - me; to.y = 0f;
                float head = p.FleeDir.sqrMagnitude > 0.01f && to.sqrMagnitude > 0.01f
                    ? Vector3.Dot(to.normalized, p.FleeDir) : 0f;
                // The score rewards the end point's distance from the foe (×1.5) and corner
                // clearance capped at 8 m (×2 for cats, ×1 for dogs). It rewards keeping the
                // previous heading (×4 or ×3) and adds 4 for the owner spot. Path length beyond
                // 1.6 × step is subtracted; for a dog, a 15 m path costs 15 − 12.8 = 2.2.
                float score = FlatDistance(c, foePos) * 1.5f
                    + Mathf.Min(minDist, 8f) * (cat ? 2.0f : 1.0f)
                    + head * (cat ? 4f : 3f)
                    - Mathf.Max(0f, path - step * 1.6f)
                    + (haveOwnerSpot && c == ownerSpot ? 4f : 0f);
                if (score > best) { best = score; desired = c; }
            }
            return desired;
        }

        /// <summary>
        /// Clears LuredFoe first, so repeat calls do nothing. It changes the enemy only on the
        /// instance that owns it.
        /// </summary>
        internal void ReleaseFoe(Pet p)
        {
            var foe = p.LuredFoe;
            p.LuredFoe = null;
            if (foe == null || foe.isEnemyDead) return;
            try
            {
                if (!foe.IsOwner) return;
                if (fTargetPlayer == null) fTargetPlayer = typeof(EnemyAI).GetField(
                    "targetPlayer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // An enemy already chasing a living player is left alone.
                if (fTargetPlayer != null
                    && fTargetPlayer.GetValue(foe) is PlayerControllerB cur
                    && cur != null && !cur.isPlayerDead)
                    return;

                if (mStartSearch == null) mStartSearch = typeof(EnemyAI).GetMethod(
                    "StartSearch", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // The enemy gets StartSearch from its own position, with declared defaults or null
                // for the other arguments. Without that method, it is sent to stand where it is.
                if (mStartSearch != null)
                {
                    var ps = mStartSearch.GetParameters();
                    var args = new object[ps.Length];
                    args[0] = foe.transform.position;
                    for (int i = 1; i < ps.Length; i++)
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                    mStartSearch.Invoke(foe, args);
                }
                else foe.SetDestinationToPosition(foe.transform.position, false);
                CozyPetPlugin.Log.LogInfo("[CozyPet] " + FoeName(foe) + " lost interest in pet #" + p.Id + ".");
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Release failed: " + e.Message); }
        }

        /// <summary>
        /// Switching to a different foe frees the old one first. After that, checks run at most
        /// every 0.3 s.
        /// </summary>
        void LureFoe(Pet p, EnemyAI foe, float d)
        {
            if (p.LuredFoe != null && p.LuredFoe != foe) ReleaseFoe(p);
            if (Time.time < p.NextLure) return;
            if (!FoeSees(foe, p, d))
            {
                // An unseeing foe is released only once it is more than 8 m away, so a brief loss
                // of sight does not drop the lure.
                if (p.LuredFoe != null && d > 8f) ReleaseFoe(p);
                p.NextLure = Time.time + 0.3f;
                return;
            }
            p.NextLure = Time.time + 0.3f;
            try
            {
                if (!foe.IsOwner || foe.agent == null || !foe.agent.enabled || !foe.agent.isOnNavMesh)
                    return;
                if (fTargetPlayer == null) fTargetPlayer = typeof(EnemyAI).GetField(
                    "targetPlayer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var cur = fTargetPlayer != null
                    ? fTargetPlayer.GetValue(foe) as PlayerControllerB : null;
                // The foe is not pulled off a living target player who is closer to it than the
                // pet.
                if (cur != null && !cur.isPlayerDead
                    && Vector3.Distance(cur.transform.position, foe.transform.position) < d)
                    return;
                // The enemy is sent to the pet's current position, and moveTowardsDestination is
                // set so it actually walks there. An exception pauses luring for 10 s.
                foe.SetDestinationToPosition(p.Go.transform.position, false);
                p.LuredFoe = foe;
                if (fMoveTowards == null) fMoveTowards = typeof(EnemyAI).GetField(
                    "moveTowardsDestination", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                fMoveTowards?.SetValue(foe, true);
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Lure failed: " + e.Message); p.NextLure = Time.time + 10f; }
        }

        /// <summary>
        /// Calls the enemy's local hit method through reflection, filling arguments by type and
        /// name. Ints named like force get 1 and other ints −1, Vector3 gets the bite direction,
        /// bools get true, and the rest get null. True means only that the call did not throw.
        /// </summary>
        static bool HitEnemy(EnemyAI e, Vector3 dir)
        {
            try
            {
                if (mHitEnemy == null) mHitEnemy = typeof(EnemyAI).GetMethod(
                    "HitEnemyOnLocalClient",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (mHitEnemy == null) return false;
                var ps = mHitEnemy.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType; var n = ps[i].Name.ToLowerInvariant();
                    if (pt == typeof(int)) args[i] = n.Contains("force") ? 1 : -1;
                    else if (pt == typeof(Vector3)) args[i] = dir.normalized;
                    else if (pt == typeof(bool)) args[i] = true;
                    else args[i] = null;
                }
                mHitEnemy.Invoke(e, args);
                return true;
            }
            catch (Exception ex) { CozyPetPlugin.Log.LogWarning("[CozyPet] Bite failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Has no effect on a fainted pet. HP never drops below 0, and reaching 0 hands over to
        /// FaintPet, which does its own MarkDirty(true).
        /// </summary>
        internal void DamagePet(Pet p, int amount, string from)
        {
            if (p.Fainted) return;
            p.Hp = Mathf.Max(0, p.Hp - amount);
            SetBubble(p, PetBubble.Hurt, 2f);
            if (p.Hp > 0)
            {
                p.ForcedClip = "Hit"; p.ForcedUntil = Time.time + 0.5f;
                p.Anim = 255; p.SetAnim("Hit");
                CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " was hurt by " + from + " (HP "
                    + p.Hp + "/" + p.MaxHp + ").");
            }
            else FaintPet(p, from);
            MarkDirty(false);
            nextSend = 0f;
        }

        /// <summary>
        /// Frees the lured foe, switches the pet to Stay, and clears task and combat state. It
        /// drops anything carried onto the floor under the pet, with the ship-room flag taken from
        /// its position.
        /// </summary>
        void FaintPet(Pet p, string from)
        {
            ReleaseFoe(p);
            p.Fainted = true; p.Hp = 0;
            p.Command = PetCommand.Stay;
            p.Target = null; p.Action = 0;
            p.Foe = null; p.FleeUntil = 0f; p.Afraid = false; p.SafeSince = 0f; p.ForcedUntil = 0f;
            if (p.Carried != null)
                BroadcastDrop(p, p.Carried, FloorUnder(p), IsInShipRoom(p.Go.transform.position));
            Stop(p);
            p.Anim = 255; p.SetAnim("Death");
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " fainted (" + from + ").");
            SendTip(p.Owner, Tip.Fainted, 0, p);
            MarkDirty(true);
            nextSend = 0f;
        }

        /// <summary>
        /// A sender of ulong.MaxValue marks a revive with no player, logged as on the ship. That
        /// gives 50 % of MaxHp, while a player's revive gives 30 %, never less than 1. Example:
        /// with MaxHp 40, a player's revive gives 12 HP and a ship revive gives 20.
        /// </summary>
        internal void RevivePet(Pet p, ulong sender)
        {
            if (!p.Fainted) return;
            bool hand = sender != ulong.MaxValue;
            p.Fainted = false;
            p.Hp = Mathf.Max(1, Mathf.RoundToInt(p.MaxHp * (hand ? 0.3f : 0.5f)));
            p.Command = PetCommand.Follow;
            p.ForcedClip = p.Species == PetSpecies.Dog ? "Shake" : "Stretch";
            p.ForcedUntil = Time.time + 1.6f;
            p.Anim = 255; p.SetAnim(p.ForcedClip);
            if (hand)
            {
                string key = KeyOf(PlayerById(sender));
                // Affection from reviving is capped by DailyLimit at once per "revive" key per
                // reviver.
                if (DailyLimit(p, "revive", key, 1))
                    p.AddAffection(key, 2);
                SetBubble(p, PetBubble.Heart, 2.5f);
                SendTip(sender, Tip.Revived, 0, p);
            }
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " came round ("
                + (hand ? "woken by client " + sender : "on the ship") + ", HP " + p.Hp + ").");
            MarkDirty(true);
            nextSend = 0f;
        }

        internal static bool InShipRoom(Vector3 pos) { return IsInShipRoom(pos); }

        /// <summary>
        /// The list of usable cushions is rebuilt at most once a second, and callers share the
        /// cached list. Stored, inactive, not-live and off-ship cushions are skipped.
        /// </summary>
        List<PetCushionFurniture> Cushions()
        {
            if (Time.time < nextCushionScan) return cushionCache;
            nextCushionScan = Time.time + 1.0f;
            cushionCache.Clear();
            foreach (var c in PetCushionFurniture.All)
            {
                if (c == null || !c.isActiveAndEnabled || !c.Live) continue;
                if (c.Stored) continue;
                if (!IsInShipRoom(c.transform.position)) continue;
                cushionCache.Add(c);
            }
            return cushionCache;
        }

        internal int CushionCount() => Cushions().Count;

        static SupplyKind CushionKindFor(Pet p)
        {
            return p.Species == PetSpecies.Dog ? SupplyKind.DogCushion : SupplyKind.CatCushion;
        }

        /// <summary>
        /// Same filters as Cushions, checked live on one cushion.
        /// </summary>
        bool CushionUsable(PetCushionFurniture c)
        {
            return c != null && c.isActiveAndEnabled && c.Live
                && !c.Stored
                && IsInShipRoom(c.transform.position);
        }

        /// <summary>
        /// Picks the cushion of the pet's kind with the fewest other resting pets on it, keeping
        /// the first on ties. Returns null if none matches.
        /// </summary>
        PetCushionFurniture CushionFor(Pet p)
        {
            var want = CushionKindFor(p);
            PetCushionFurniture best = null;
            int fewest = int.MaxValue;
            foreach (var c in Cushions())
            {
                if (c == null || c.Kind != want) continue;
                int taken = 0;
                foreach (var other in pets.Values)
                    if (other != p && other.Resting && other.RestCushion == c) taken++;
                if (taken < fewest) { fewest = taken; best = c; }
            }
            return best;
        }

        /// <summary>
        /// A pet counts as the sleeper if it rests with this cushion assigned, or rests within 0.6
        /// m across and 0.5 m up or down of the cushion's Top.
        /// </summary>
        internal Pet SleeperOn(PetCushionFurniture c)
        {
            if (c == null) return null;
            var spot = c.Top;
            foreach (var p in pets.Values)
            {
                if (p == null || p.Go == null || !p.Resting) continue;
                if (p.RestCushion == c) return p;
                if (FlatDistance(p.Go.transform.position, spot) < 0.6f
                    && Mathf.Abs(p.Go.transform.position.y - spot.y) < 0.5f)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// One press does a single thing, in order: put down a pet this player carries onto the
        /// cushion, wake its sleeper, or ask for a pet to rest there.
        /// </summary>
        internal void CushionPressed(PetCushionFurniture c)
        {
            if (c == null || LocalPlayer == null) return;

            foreach (var p in pets.Values)
            {
                if (CarriedByMe(p))
                {
                    SendRequest(Req.PutDown, 0, p.Id,
                        (Vector3?)c.transform.position);
                    return;
                }
            }

            var sleeper = SleeperOn(c);
            if (sleeper != null)
            {
                SendRequest(Req.Claim, 0, sleeper.Id, null);
                return;
            }

            SendRequest(Req.Rest, (byte)c.Kind, 0, (Vector3?)c.transform.position);
        }

        /// <summary>
        /// Picks the nearest usable cushion of the given kind within 2 m of the pressed point. Then
        /// it picks the nearest non-resting, uncarried pet of the matching species that the sender
        /// owns or leads. Pets outside the ship room must be within 12 m.
        /// </summary>
        void RestRequest(ulong sender, SupplyKind kind, Vector3 at)
        {
            PetCushionFurniture cushion = null;
            float near = 2f;
            foreach (var c in PetCushionFurniture.All)
            {
                if (c == null || c.Kind != kind || !CushionUsable(c)) continue;
                float d = Vector3.Distance(c.transform.position, at);
                if (d < near) { near = d; cushion = c; }
            }
            if (cushion == null)
            {
                CozyPetPlugin.Log.LogInfo("[CozyPet] Rest request: no usable " + kind
                    + " near " + at.ToString("0.0"));
                return;
            }

            var species = kind == SupplyKind.DogCushion ? PetSpecies.Dog : PetSpecies.Cat;
            Pet best = null;
            float bestDist = float.MaxValue;
            foreach (var p in pets.Values)
            {
                if (p == null || p.Go == null || p.Species != species || p.Resting) continue;
                if (p.CarriedBy != Pet.NoCarrier) continue;
                if (p.Owner != sender && p.Leader != sender) continue;
                var pos = p.Go.transform.position;
                float d = Vector3.Distance(pos, cushion.transform.position);
                if (!IsInShipRoom(pos) && d > 12f) continue;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            if (best == null)
            {
                SendTip(sender, Tip.NoPetToRest, (byte)species, null);
                return;
            }

            // A fainted pet is placed straight on the cushion; others walk.
            LieDown(best, cushion, !best.Fainted);
            SendTip(sender, Tip.PutToRest, 0, best);
        }

        void LieDown(Pet p, PetCushionFurniture c, bool walk = false)
        {
            // The pet walks to the bed only when walking is asked for, it is more than 0.35 m from
            // Top, and it is inside the ship room.
            p.BedWalk = walk && p.Go != null
                && FlatDistance(p.Go.transform.position, c.Top) > 0.35f
                && IsInShipRoom(p.Go.transform.position);
            p.Resting = true;
            p.RestCushion = c;
            p.Command = PetCommand.Stay;
            p.Target = null; p.Action = 0; p.HasPoint = false;
            p.Foe = null;
            p.TestTarget = null;
            // Anything carried is dropped, flagged as inside the ship room.
            if (p.Carried != null)
                BroadcastDrop(p, p.Carried, FloorUnder(p), true);
            p.NextRegen = Time.time + 1f;
            MarkDirty(true);
            p.RefreshScan(true);
            nextSend = 0f;
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " lies down on the " + c.Kind
                + " (HP " + p.Hp + "/" + p.MaxHp + ").");
        }

        /// <summary>
        /// Once per orbit, a pet back at the ship lies down on a free cushion by itself. Landing
        /// clears RestedThisOrbit and NeedCushionTold, so the next orbit can trigger it again.
        /// </summary>
        void CushionTick(Pet p)
        {
            var round = StartOfRound.Instance;
            if (round == null) return;

            bool backAtHq = round.inShipPhase || round.shipIsLeaving;
            if (!backAtHq)
            { p.RestedThisOrbit = false; p.NeedCushionTold = false; return; }
            if (p.Resting || p.RestedThisOrbit) return;
            if (p.CarriedBy != Pet.NoCarrier) return;
            if (p.Fainted)
            {
                if (p.Go == null || !IsInShipRoom(p.Go.transform.position)) return;
            }
            // While the ship is still leaving, and always for fainted pets, only pets inside the
            // ship room are sent to rest.
            if (!round.inShipPhase)
            {
                if (p.Go == null || !IsInShipRoom(p.Go.transform.position)) return;
            }

            var cushion = CushionFor(p);
            if (cushion == null)
            {
                // With no cushion, the owner is told once per orbit, and only for a hurt or
                // fainted pet.
                if (!p.NeedCushionTold && (p.Fainted || p.Hp < p.MaxHp))
                {
                    p.NeedCushionTold = true;
                    SendTip(p.Owner, Tip.NeedCushion, 0, p);
                }
                return;
            }

            p.RestedThisOrbit = true;
            LieDown(p, cushion, !p.Fainted);
            SendTip(p.Owner, Tip.GoneToSleep, 0, p);
        }

        bool NoNav(Pet p)
        {
            if (p.Agent != null && p.Agent.enabled) p.Agent.enabled = false;
            return false;
        }
    }
}
