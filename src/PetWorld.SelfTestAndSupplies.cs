/*
 * Runs a host-only self test of the pet features and handles bought supplies, feeding, hunger and
 * daily affection. SelfTestTick starts a run either on the test key or automatically once per
 * landing. The run is the SelfTestRun coroutine, which checks terminal words and pages, overlap,
 * cushions, fainting, carrying, claiming, doors and hunger, and always ends in Finish. Finish
 * restores the pets and clears stRunning. The fields stRunning, stDoneThisLanding, stSleepers and
 * the pass/fail/skip counters are shared across these steps. On the supply side, UseSupply on the
 * client picks one request, and HandleFeed on the host applies hunger, affection and xp, with
 * per-day caps kept in AffToday until DayAffection clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Picks the pet nearest to the player that nobody carries, knocks it out with 9999 damage
        /// if it is still up, clears its rest state and puts it in the local player's arms. Because
        /// the comparison is strict, the first pet found wins when two pets are equally close.
        /// Nothing happens for a null player or when every pet is carried.
        /// </summary>
        private void TestFaintAndCarry(PlayerControllerB local)
        {
            if (local == null) return;
            Pet target = null;
            float best = float.MaxValue;
            foreach (Pet p in pets.Values)
            {
                if (p == null || p.Go == null) continue;
                // Pet.NoCarrier is the "not carried" marker throughout this file.
                if (p.CarriedBy != Pet.NoCarrier) continue;
                float d = Vector3.Distance(p.Go.transform.position, local.transform.position);
                if (d >= best) continue;
                best = d;
                target = p;
            }
            if (target == null) return;

            if (!target.Fainted) DamagePet(target, 9999, "pose editor test");
            target.Resting = false;
            target.RestCushion = null;
            target.CarriedBy = local.actualClientId;
            NoNav(target);
            // Every host-side change in this file ends with MarkDirty and a zeroed nextSend.
            MarkDirty(true);
            nextSend = 0f;
        }

        /// <summary>
        /// Sign of result picks the outcome: above zero is PASS, zero is FAIL, below zero is SKIP,
        /// and the matching counter is bumped. The detail is appended after " - " only when
        /// non-empty, so TestLog(-1, "doors", "") logs "[CozyPet][TEST] SKIP doors".
        /// </summary>
        private void TestLog(int result, string name, string detail)
        {
            if (result > 0) stPass++;
            else if (result == 0) stFail++;
            else stSkip++;
            string tag = result > 0 ? "PASS" : (result == 0 ? "FAIL" : "SKIP");
            CozyPetPlugin.Log.LogInfo(
                "[CozyPet][TEST] " + tag + " " + name + (string.IsNullOrEmpty(detail) ? "" : " - " + detail));
        }

        //------------------------------------------------------------ runner

        private void SelfTestTick()
        {
            // Non-hosts return before anything else, so the test key does nothing for them either.
            if (!IsHost)
            {
                return;
            }

            // Key path: both config entries must exist and be enabled, the key must be freshly
            // pressed, no run may be in progress and the naming dialog must be closed.
            if (CozyPetPlugin.SelfTestKeyEnabled != null && CozyPetPlugin.SelfTestKeyEnabled.Value
                && CozyPetPlugin.SelfTestKey != null && Keys.Pressed(CozyPetPlugin.SelfTestKey.Value)
                && !stRunning && !NamingOpen)
            {
                CozyPetPlugin.Log.LogInfo(
                    "[CozyPet][TEST] ===== self test started by key " + CozyPetPlugin.SelfTestKey.Value + " =====");
                ShowTip(Tip.TestStarted, 0, 255, "");
                // Counters reset before the text tests so that their results count in this run's
                // totals.
                stPass = stFail = stSkip = 0;
                TerminalTextTests();
                // With no pets, or with a pet busy, the pet tests are skipped as one SKIP. The
                // summary is printed here because Finish, which normally prints it, is never
                // reached on this path.
                string skipReason = pets.Count == 0 ? "no pets yet (F9 / F10 spawn one)" : PetsBusyForTest();
                if (skipReason != null)
                {
                    TestLog(-1, "pet tests", skipReason);
                    CozyPetPlugin.Log.LogInfo(
                        "[CozyPet][TEST] ===== self test done: pass=" + stPass + " fail=" + stFail + " skip=" + stSkip + " =====");
                    return;
                }

                StartCoroutine(SelfTestRun());
                return;
            }

            // Everything below is the automatic path, which only runs when the SelfTest setting is
            // on.
            if (CozyPetPlugin.SelfTest == null || !CozyPetPlugin.SelfTest.Value)
            {
                return;
            }

            // Nothing shown here clears stTextDone, so in automatic mode the terminal text tests
            // run once for the lifetime of this component.
            if (!stTextDone)
            {
                stTextDone = true;
                TerminalTextTests();
            }

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }

            // Being in orbit re-arms the automatic test so that the next landing runs it again.
            if (round.inShipPhase)
            {
                stDoneThisLanding = false;
                return;
            }

            if (stRunning || stDoneThisLanding)
            {
                return;
            }
            if (!round.shipHasLanded || round.shipIsLeaving || pets.Count == 0)
            {
                return;
            }

            // The landing is marked done before the busy check, so a landing with a busy pet is
            // skipped rather than retried on every tick.
            stDoneThisLanding = true;
            if (PetsBusyForTest() != null)
            {
                CozyPetPlugin.Log.LogInfo("[CozyPet][TEST] auto test skipped: " + PetsBusyForTest());
                return;
            }

            stPass = stFail = stSkip = 0;
            StartCoroutine(SelfTestRun());
        }

        // A pet that playing with it would disturb: fainted for real, or in
        // someone's arms. (Sleepers are rested by the test itself.)
        private string PetsBusyForTest()
        {
            // Returns a reason string instead of a bool so both callers can log why the run was
            // refused. Null means every pet is free.
            foreach (Pet p in pets.Values)
            {
                if (p == null) continue;
                if (p.Fainted || p.CarriedBy != Pet.NoCarrier)
                {
                    return "a pet is really fainted or being carried right now";
                }
            }
            return null;
        }

        // Terminal recognition, no buying. An unknown shop word must come back
        // as not ours so other terminal words stay with the game.
        private void TerminalTextTests()
        {
            // Each case pairs an input with the expected shop kind, and "" means ResolveShop must
            // report the word as not ours. Prefixes such as "dogcarr" or "catcush" must resolve.
            // Prefixes shared by several items, like "buy dog" (carrier, food, cushion) or "buy
            // dogc" (carrier, cushion), must not.
            string[][] cases =
            {
                new string[] { "buy dogcarrier", "dogcarrier" },
                new string[] { "buy dog carrier", "dogcarrier" },
                new string[] { "dogcarrier", "dogcarrier" },
                new string[] { "buy dogcarr", "dogcarrier" },
                new string[] { "buy catcarr", "catcarrier" },
                new string[] { "buy dogf", "dogfood" },
                new string[] { "buy catf", "catfood" },
                new string[] { "buy 강아지이동장", "dogcarrier" },
                new string[] { "buy 강아지 이동장", "dogcarrier" },
                new string[] { "buy 강아지이", "dogcarrier" },
                new string[] { "buy 고양이사료", "catfood" },
                new string[] { "강아지사료", "dogfood" },
                new string[] { "buy dog", "" },
                new string[] { "buy shovel", "" },
                new string[] { "buy 강아지", "" },
                new string[] { "moons", "" },
                new string[] { "buy dogcushion", "dogcushion" },
                new string[] { "buy dog cushion", "dogcushion" },
                new string[] { "buy 강아지쿠션", "dogcushion" },
                new string[] { "buy 고양이 쿠션", "catcushion" },
                new string[] { "buy dogcus", "dogcushion" },
                new string[] { "buy catcush", "catcushion" },
                new string[] { "buy dogc", "" },
            };
            int good = 0;
            foreach (string[] c in cases)
            {
                // Only the kind out-value is compared. A false return is turned into "" so that it
                // can match the not-ours cases.
                string word = CozyPetPlugin.ResolveShop(c[0], out _, out string kind, out _) ? kind : "";
                if (word == c[1])
                {
                    good++;
                }
                else
                {
                    TestLog(0, "terminal text '" + c[0] + "'",
                        "expected '" + (c[1] == "" ? "(not ours)" : c[1]) + "', got '" + (word == "" ? "(not ours)" : word) + "'");
                }
            }
            // A single PASS appears only when every case matched. Each mismatch has already been
            // logged as its own FAIL.
            if (good == cases.Length)
            {
                TestLog(1, "terminal text",
                    good + "/" + cases.Length + " inputs resolve correctly");
            }

            // Checks that a trailing number is read as the amount, here expected to be 3.
            CozyPetPlugin.ResolveShop("buy dogfood 3", out _, out _, out int amount);
            TestLog(amount == 3 ? 1 : 0, "terminal amount", "'buy dogfood 3' -> " + amount);
        }

        private IEnumerator SelfTestRun()
        {
            // stRunning blocks both start paths in SelfTestTick until Finish clears it.
            stRunning = true;
            // The door and hunger checks only make sense on a moon, so that is
            // read once at the start of the run.
            bool onMoon = StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
            CozyPetPlugin.Log.LogInfo("[CozyPet][TEST] ===== self test start (" + pets.Count + " pets) =====");
            yield return new WaitForSeconds(3f);

            //----------------------------------------------- terminal pages
            Terminal terminal = FindObjectOfType<Terminal>();
            if (terminal == null)
            {
                TestLog(-1, "terminal pages", "no terminal found");
            }
            else
            {
                CozyPetPlugin.EnsureTerminalWords(terminal);
                // Each of the six shop items must have a buy page, giving one PASS or FAIL per
                // item.
                string[] items = { "dogcarrier", "catcarrier", "dogfood", "catfood", "dogcushion", "catcushion" };
                foreach (string it in items)
                {
                    TerminalNode node = CozyPetPlugin.FindShopNode(terminal, "buy", it);
                    TestLog((node != null) ? 1 : 0, "terminal page buy " + it, node != null ? node.name : "no page");
                }
            }

            //------------------------------------------------------- targets
            var targets = new List<Pet>();
            // Fainted and carried pets are left out, so later steps never disturb them.
            foreach (Pet p in pets.Values)
            {
                if (p == null || p.Go == null || p.Fainted || p.CarriedBy != Pet.NoCarrier) continue;
                targets.Add(p);
            }
            // sleepers get up for the run and lie down again at the end
            stSleepers.Clear();
            foreach (Pet s in targets)
            {
                if (!s.Resting) continue;
                stSleepers.Add(new KeyValuePair<Pet, PetCushionFurniture>(s, s.RestCushion));
                s.Resting = false;
                s.BedWalk = false;
                s.RestCushion = null;
            }
            // Finish is still called with no targets so the summary is printed and stRunning is
            // cleared.
            if (targets.Count == 0)
            {
                Finish();
                yield break;
            }
            // The first target is used by the faint, carry, claim, cushion, door and hunger steps.
            // hungerStart and t0 are the baselines for the hunger check at the end.
            Pet first = targets[0];
            float hungerStart = first.Hunger;
            float t0 = Time.time;

            //------------------------------ two pets on top of each other
            if (targets.Count >= 2)
            {
                Pet a = targets[0];
                Pet b = targets[1];
                // The second pet is placed exactly on the first. After 2 s, their distance with
                // height ignored must be at least 0.45.
                PlaceAt(b, a.Go.transform.position, a.Inside);
                yield return new WaitForSeconds(2f);
                Vector3 flat = b.Go.transform.position - a.Go.transform.position;
                flat.y = 0f;
                TestLog((flat.magnitude >= 0.45f) ? 1 : 0, "pets do not overlap",
                    "distance after 2s = " + flat.magnitude.ToString("0.00") + "m (need 0.45+)");
            }
            else
            {
                TestLog(-1, "pets do not overlap", "needs 2 pets");
            }

            // Always a PASS. It only records which language the setting resolved to.
            TestLog(1, "language", "setting '" + CozyPetPlugin.Language.Value + "' -> " + (CozyPetPlugin.IsKorean ? "Korean" : "English"));

            // The expected curve is 0.5 at affection 0, 0.25 at 30 and 0 at 60.
            bool ignore = CatIgnoreChance(0) == 0.5f && CatIgnoreChance(30) == 0.25f && CatIgnoreChance(60) == 0f;
            TestLog(ignore ? 1 : 0, "cat ignore chance",
                "affection 0/30/60 -> " + CatIgnoreChance(0).ToString() + "/" +
                CatIgnoreChance(30).ToString() + "/" + CatIgnoreChance(60).ToString());

            string furniture = PetFurniture.Check();
            TestLog(furniture == null ? 1 : 0, "cushion furniture registered",
                furniture ?? "dog + cat cushion are ship furniture");

            int cushions = CushionCount();
            // Having no cushions yet is a SKIP, not a FAIL.
            TestLog(cushions > 0 ? 1 : -1, "cushions in ship",
                cushions > 0 ? cushions + " found" : "none bought yet (buy dog-cushion / cat-cushion in the terminal)");

            // Build mode (B): every cushion in the ship must carry the links
            // that let the player move it like other furniture.
            foreach (PetCushionFurniture cushionCheck in Cushions())
            {
                // One result is logged per cushion in the ship. With no cushions this loop logs
                // nothing.
                string problem = PetFurniture.CheckBuildLinks(cushionCheck);
                TestLog(problem == null ? 1 : 0,
                    "[B] build mode links " + cushionCheck.Kind,
                    problem ?? "placement collider, ghost mesh, ship parent, id all set");
            }

            // the bite goes through the game's own local hit method, so check
            // that it is still there
            System.Reflection.MethodInfo biteMethod = typeof(EnemyAI).GetMethod(
                "HitEnemyOnLocalClient",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Only checks that the method is found with these flags. The detail reports its
            // parameter count.
            TestLog((biteMethod != null) ? 1 : 0,
                "dog bite method",
                biteMethod != null ? ("" + biteMethod.GetParameters().Length + " parameters") : "HitEnemyOnLocalClient not found");

            //------------------------------------------------ faint + wake up
            if (first != null && first.Go != null)
            {
                // Hp and command are saved so they can be put back after the faint and revive.
                int hp0 = first.Hp;
                PetCommand cmd0 = first.Command;

                // 9999 damage forces a faint. The check also needs Hp to be exactly 0.
                DamagePet(first, 9999, "self test");
                bool fainted = first.Fainted && first.Hp == 0;
                // Client id 0 is the fallback when there is no network object.
                ulong me = network != null ? network.LocalClientId : 0UL;

                // A revive request on a fainted pet must leave it fainted, so this check passes
                // only while Fainted stays true.
                HandleRequest(me, Req.Revive, 0, Vector3.zero, 0f, first.Id);
                TestLog(first.Fainted ? 1 : 0, "no waking up in place",
                    first.Fainted ? "[E] does not wake a fainted pet" : "it woke up on the spot");

                PlayerControllerB hostPlayer = PlayerById(me);
                // The carry checks run only when the local player exists and is alive. Otherwise
                // they are skipped without a log line.
                if (hostPlayer != null && !hostPlayer.isPlayerDead)
                {
                    // CarriedBy is set directly, and the pet is given 0.6 s to move.
                    // CarryPoses.Place then gives the position it should hold, and it passes
                    // within 0.6 m.
                    first.CarriedBy = me;
                    yield return new WaitForSeconds(0.6f);
                    CarryPoses.Place(first, hostPlayer, true, out Vector3 want, out _);
                    float gap = Vector3.Distance(first.Go.transform.position, want);
                    TestLog(gap < 0.6f ? 1 : 0, "carry a fainted pet", "pet is " + gap.ToString("0.00") + "m from the arms");
                    // Putting the pet down must clear CarriedBy. The detail tells cushion from
                    // floor, and rest is cleared afterwards so the pet stays up for the next
                    // steps.
                    PutDownCarried(first, me, false);
                    TestLog(first.CarriedBy == Pet.NoCarrier ? 1 : 0, "put the pet down",
                        first.Resting ? "laid on its cushion" : "put on the floor");
                    first.Resting = false;
                    first.RestCushion = null;
                }

                yield return new WaitForSeconds(1f);
                // ulong.MaxValue is passed as the reviver. The check needs both the earlier faint
                // and now a live pet with Hp above 0.
                RevivePet(first, ulong.MaxValue);
                bool alive = !first.Fainted && first.Hp > 0;
                TestLog((fainted && alive) ? 1 : 0, "faint and wake up",
                    "fainted=" + fainted + ", woke up=" + alive);

                first.Hp = hp0;
                first.Command = cmd0;

                //----------------------------------- take along a sleeping pet
                ulong claimer = network != null ? network.LocalClientId : 0UL;
                ulong owner0 = first.Owner;
                string key0 = first.OwnerKey;
                first.Resting = true;
                HandleRequest(claimer, Req.Claim, 0, Vector3.zero, 0f, first.Id);
                bool claimed = (!first.Resting && first.Owner == claimer);
                TestLog(claimed ? 1 : 0, "take along with [E]",
                    claimed ? "sleeping pet woke up and follows the player" : "still sleeping or wrong owner");
                first.Resting = false;
                first.Owner = owner0;
                first.OwnerKey = key0;
                first.Leader = owner0;
                nextSend = 0f;
            }

            //---------------- cushions: lying on it, and [E] out of it ----
            yield return CushionTests(first);

            // Combat cannot be driven here, so it is always a SKIP.
            TestLog(-1, "combat", "needs a real monster - the log shows barks / bites / runs away / faints");

            //-------------------------------- open a door on the way over
            if (onMoon)
            {
                yield return DoorTests(first);
            }
            else
            {
                TestLog(-1, "doors", "ship is in orbit");
            }

            //------------------------------------------------ hunger drops
            float wait = onMoon ? (40f - (Time.time - t0)) : 0f;
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }
            if (!onMoon)
            {
                TestLog(-1, "hunger drops", "ship is in orbit (hunger only drops on a moon)");
            }
            else if (first == null || first.Go == null)
            {
                TestLog(-1, "hunger drops", "pet gone");
            }
            else if (hungerStart <= 0.5f)
            {
                TestLog(-1, "hunger drops", "pet was already starving");
            }
            else
            {
                // If HostHunger runs throughout at one point per 18 s, a 40 s landed window allows
                // two drops: one within the first 18 s and one 18 s later.
                TestLog((first.Hunger < hungerStart) ? 1 : 0, "hunger drops",
                    hungerStart.ToString("0.0") + " -> " + first.Hunger.ToString("0.0") + " in " + (Time.time - t0).ToString("0") + "s");
            }

            Finish();
        }

        // The run's last step: clear the test targets, put awake pets back
        // next to their owner and lay the sleepers back on their cushions.
        private void Finish()
        {
            // Every pet loses its TestTarget. Awake, free pets are moved next to their owner, and
            // pets whose owner is missing or dead stay where the test left them.
            foreach (Pet p in pets.Values)
            {
                if (p == null || p.Go == null) continue;
                p.TestTarget = null;
                if (p.Fainted || p.CarriedBy != Pet.NoCarrier || p.Resting) continue;
                PlayerControllerB o = PlayerById(p.Owner);
                if (o == null || o.isPlayerDead) continue;
                PlaceAt(p, SpotNearOwner(o), o.isInsideFactory);
            }
            foreach (KeyValuePair<Pet, PetCushionFurniture> s in stSleepers)
            {
                // A sleeper is laid back only if the pet and cushion still exist and the pet is
                // still in pets.
                if (s.Key == null || s.Key.Go == null || s.Value == null || !pets.ContainsValue(s.Key)) continue;
                LieDown(s.Key, s.Value, true);
            }
            stSleepers.Clear();
            CozyPetPlugin.Log.LogInfo(
                "[CozyPet][TEST] ===== self test done: pass=" + stPass + " fail=" + stFail + " skip=" + stSkip + " =====");
            // stRunning is cleared last, after the summary, which re-opens both start paths.
            stRunning = false;
        }

        //--------------------------------------------------- cushion tests

        private IEnumerator CushionTests(Pet p)
        {
            // Without a pet object this returns without logging anything.
            if (p == null || p.Go == null) yield break;
            PetCushionFurniture cushion = CushionFor(p);
            if (cushion == null)
            {
                TestLog(-1, "cushion rest / heal", "no " + CushionKindFor(p) + " in the ship");
                yield break;
            }

            // Owner, key, command and Hp are saved, and they are restored at the end whatever the
            // checks found.
            ulong host = network != null ? network.LocalClientId : 0UL;
            ulong owner0 = p.Owner;
            string key0 = p.OwnerKey;
            PetCommand cmd0 = p.Command;
            int hp0 = p.Hp;

            // Hp is set to half of MaxHp but at least 1, so a MaxHp of 5 gives 2 and a MaxHp of 1
            // gives 1. Off the cushion, Hp must be unchanged after 2.5 s.
            p.Hp = Mathf.Max(1, p.MaxHp / 2);
            int offStart = p.Hp;
            yield return new WaitForSeconds(2.5f);
            TestLog(p.Hp == offStart ? 1 : 0, "no healing without cushion",
                "HP " + offStart + " -> " + p.Hp + " in 2.5s");

            // After 3.5 s the pet must be resting, within 0.7 m of the cushion top with height
            // ignored, and have more Hp than when it lay down.
            LieDown(p, cushion, false);
            int onStart = p.Hp;
            yield return new WaitForSeconds(3.5f);
            bool lying = p.Resting && FlatDistance(p.Go.transform.position, cushion.Top) < 0.7f;
            TestLog(lying ? 1 : 0, "lies on the cushion",
                lying ? ("resting on " + cushion.Kind) : ("resting=" + p.Resting + ", " + FlatDistance(p.Go.transform.position, cushion.Top).ToString("0.00") + "m away"));
            TestLog(p.Hp > onStart ? 1 : 0, "heals on the cushion",
                "HP " + onStart + " -> " + p.Hp + " in 3.5s");

            // SleeperOn must report this pet as the one on the cushion.
            TestLog((SleeperOn(cushion) == p) ? 1 : 0, "[E] on the cushion finds the sleeper",
                SleeperOn(cushion) == p ? "ok" : "no sleeper found");

            // A claim on the sleeping pet passes when it stops resting and this client becomes its
            // owner.
            HandleRequest(host, Req.Claim, 0, Vector3.zero, 0f, p.Id);
            bool woken = !p.Resting && p.Owner == host;
            TestLog(woken ? 1 : 0, "take along from the cushion",
                woken ? "woke up and follows the player" : "still sleeping or wrong owner");

            // Rest, owner, key, leader, command and Hp are put back, and the change is marked for
            // sending.
            p.Resting = false;
            p.RestCushion = null;
            p.Owner = owner0;
            p.OwnerKey = key0;
            p.Leader = owner0;
            p.Command = cmd0;
            p.Hp = hp0;
            MarkDirty(true);
            nextSend = 0f;
        }

        //---------------------------------------------------------- DOORS

        private IEnumerator DoorTests(Pet p)
        {
            // DoorReflection fills fDoorOpened and fDoorLocked. Without the opened field the test
            // fails, while without the locked field every door counts as unlocked.
            DoorReflection();
            if (fDoorOpened == null)
            {
                TestLog(0, "doors", "cannot read door state (game changed?)");
                yield break;
            }

            DoorLock[] doors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            if (doors.Length == 0)
            {
                TestLog(-1, "doors", "no doors on this moon");
                yield break;
            }

            int tested = 0;
            // At most 3 doors are tried. Doors that are open, locked or lack two walkable sides
            // are passed over.
            foreach (DoorLock door in doors)
            {
                if (tested >= 3) break;
                if (door == null) continue;
                bool open = (bool)fDoorOpened.GetValue(door);
                bool locked = (fDoorLocked != null) && (bool)fDoorLocked.GetValue(door);
                if (open || locked) continue;

                if (!DoorSides(door, out Vector3 sideA, out Vector3 sideB, out string why))
                {
                    CozyPetPlugin.Log.LogInfo("[CozyPet][TEST] door '" + door.name + "' skipped: " + why);
                    continue;
                }

                // The counter rises before the NavMesh check, so a door skipped there still takes
                // a number and also prevents the final "no doors" skip.
                tested++;
                string name = "door #" + tested + " at " + DoorCenter(door).ToString("0");

                // stand on side A, send the pet to side B - so it has to open it
                PlaceAt(p, sideA, true);
                yield return new WaitForSeconds(1f);
                // After 1 s on side A, the pet must have an enabled agent on the NavMesh, or this
                // door is skipped.
                if (p.Agent == null || !p.Agent.enabled || !p.Agent.isOnNavMesh)
                {
                    TestLog(-1, name, "pet could not stand on the NavMesh next to the door");
                    continue;
                }

                // Setting TestTarget sends the pet to side B. For up to 12 s, each frame records
                // whether the door was ever open and stops once the pet is within 0.8 m of side B.
                p.TestTarget = sideB;
                bool sawOpen = false;
                bool reached = false;
                float start = Time.time;
                float closest = float.MaxValue;
                while (Time.time - start < 12f)
                {
                    if ((bool)fDoorOpened.GetValue(door))
                    {
                        sawOpen = true;
                    }
                    float d = FlatDistance(p.Go.transform.position, sideB);
                    closest = Mathf.Min(closest, d);
                    if (d < 0.8f)
                    {
                        reached = true;
                        break;
                    }
                    yield return null;
                }
                p.TestTarget = null;

                // Four outcomes: reaching side B after the door was seen open passes. Reaching it
                // without the door ever open, opening it without getting through, or neither, are
                // all failures.
                if (reached && sawOpen)
                    TestLog(1, name, "opened the door and walked through (" + (Time.time - start).ToString("0.0") + "s)");
                else if (reached)
                    TestLog(0, name, "walked through a CLOSED door");
                else if (sawOpen)
                    TestLog(0, name, "opened the door but did not get through (closest " + closest.ToString("0.0") + "m)");
                else
                    TestLog(0, name, "never opened the door and stayed stuck (closest " + closest.ToString("0.0") + "m)");

                // short pause before the next door
                yield return new WaitForSeconds(0.5f);
            }
            if (tested == 0)
            {
                TestLog(-1, "doors", "no closed, unlocked door with walkable floor on both sides");
            }
        }

        // A door's two walkable sides: offset both ways along each of the
        // door's axes, take the NavMesh floor on each side, and keep the pair
        // only if the straight line between them passes through the door.
        private bool DoorSides(DoorLock door, out Vector3 a, out Vector3 b, out string why)
        {
            // The outputs are zeroed first, so a false result leaves both sides at zero.
            a = b = Vector3.zero;
            why = "";
            Vector3 c = DoorCenter(door);
            Transform tf = door.transform;
            // Forward, right and up are tried in that order, and the first axis that passes every
            // test wins. Each axis is flattened, and one whose flat part is shorter than 0.5
            // (square 0.25) is skipped, such as up on an upright door.
            Vector3[] axes = { tf.forward, tf.right, tf.up };
            foreach (Vector3 raw in axes)
            {
                Vector3 axis = raw; axis.y = 0f;
                if (axis.sqrMagnitude < 0.25f) continue;
                axis.Normalize();
                // The probe points are 1.2 m below the center and 1.8 m out each way, 3.6 m apart.
                // Floor is searched within 2.5 m, and the two floors must be within 0.8 m in
                // height and at least 2.4 m apart with height ignored.
                Vector3 knee = c + Vector3.down * 1.2f;
                Vector3 p1 = knee + axis * 1.8f;
                Vector3 p2 = knee - axis * 1.8f;
                if (!NavMesh.SamplePosition(p1, out NavMeshHit h1, 2.5f, NavMesh.AllAreas))
                {
                    why += "[no floor A] ";
                    continue;
                }
                if (!NavMesh.SamplePosition(p2, out NavMeshHit h2, 2.5f, NavMesh.AllAreas))
                {
                    why += "[no floor B] ";
                    continue;
                }
                if (Mathf.Abs(h1.position.y - h2.position.y) > 0.8f)
                {
                    why += "[height] ";
                    continue;
                }
                if (FlatDistance(h1.position, h2.position) < 2.4f)
                {
                    why += "[too close] ";
                    continue;
                }
                // the straight line between floor points really crosses it
                Vector3 from = h1.position + Vector3.up * 0.8f;
                Vector3 to = h2.position + Vector3.up * 0.8f;
                bool hitsDoor = false;
                Vector3 dir = to - from;
                foreach (RaycastHit hit in Physics.RaycastAll(from, dir.normalized, Vector3.Distance(from, to), ~0, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null) continue;
                    Transform t = hit.collider.transform;
                    if (t.IsChildOf(tf) || tf.IsChildOf(t)
                        || (tf.parent != null && tf.parent.name.ToLowerInvariant().Contains("door") && t.IsChildOf(tf.parent)))
                    {
                        hitsDoor = true;
                        break;
                    }
                }
                if (!hitsDoor)
                {
                    why += "[line misses door] ";
                    continue;
                }
                a = h1.position;
                b = h2.position;
                return true;
            }
            // why collects a reason per rejected axis, for example "[no floor A] [too close] ".
            if (why == "") why = "no usable direction";
            return false;
        }

        private bool IsHost => network != null && network.IsServer;

        //------------------------------------------------------ supplies

        /// Called when a supply item is used. The client picks what to do and
        /// sends one request; the host does everything else.
        internal void UseSupply(PetSupplyItem item, PlayerControllerB local)
        {
            // The 0.6 s cooldown uses unscaled time and starts before any outcome, so a refused
            // use also waits it out.
            if (Time.unscaledTime < nextSupplyUse) return;
            nextSupplyUse = Time.unscaledTime + 0.6f;

            if (item.Kind == SupplyKind.DogCarrier || item.Kind == SupplyKind.CatCarrier)
            {
                // The pet cap is at least 1 even if MaxPets is set to 0 or below.
                if (pets.Count >= Mathf.Max(1, CozyPetPlugin.MaxPets.Value))
                {
                    ShowTip(Tip.Full, 0, 255, "");
                    return;
                }
                bool dog = item.Kind == SupplyKind.DogCarrier;
                // The carrier is used up right after the spawn request is sent, without waiting
                // for the host's answer.
                SendRequest(dog ? Req.SpawnDog : Req.SpawnCat, 1, 0, null);
                Consume(local);
                return;
            }

            if (PetItems.IsCushion(item.Kind))
            {
                ShowTip(Tip.CushionHint, 0, 255, "");
                return;
            }

            Pet target = LookedAtPet(local);
            if (target == null)
            {
                ShowTip(Tip.LookAtPet, 0, 255, "");
                return;
            }
            // Carriers and cushions have already returned, so only food reaches here. Dog food
            // matches a dog and any other food matches a cat, so cat food on a cat gives false ==
            // false, which is true. Only the right kind is refused at hunger 95 or more, and the
            // wrong kind is still sent so the host can react to it.
            bool rightKind = (item.Kind == SupplyKind.DogFood) == (target.Species == PetSpecies.Dog);
            if (rightKind && target.Hunger >= 95f)
            {
                ShowTip(Tip.PetFull, (byte)target.Species, (byte)target.Species, target.DisplayName);
                return;
            }
            SendRequest(Req.Feed, (byte)item.Kind, target.Id, null);
            // right kind is used up; the wrong kind stays in hand
            if (rightKind) Consume(local);
        }

        // The nearest pet within reach in front of the player's camera.
        private Pet LookedAtPet(PlayerControllerB local)
        {
            // Without a gameplay camera, the player's own transform is used for position and
            // facing.
            Transform cam = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            Pet best = null;
            float bestScore = float.MaxValue;
            foreach (Pet p in pets.Values)
            {
                if (p.Go == null) continue;
                // Aims at a point 0.3 × Scale above the pet's root and ignores pets beyond 3.2 m.
                // The allowed angle widens up close: 50° at 0.6 m or nearer, 30° at 3 m. Among
                // those in the cone, the nearest wins.
                Vector3 to = p.Go.transform.position + Vector3.up * (0.3f * p.Scale) - cam.position;
                float distance = to.magnitude;
                if (distance > 3.2f) continue;
                float limit = 25f + 15f / Mathf.Max(distance, 0.6f);
                if (Vector3.Angle(cam.forward, to) > limit) continue;
                if (distance >= bestScore) continue;
                bestScore = distance;
                best = p;
            }
            return best;
        }

        // DespawnHeldObject is looked up by reflection. If it cannot be found
        // the item simply is not used up.
        private static void Consume(PlayerControllerB local)
        {
            try
            {
                // The looked-up method is cached in a static field, so the lookup happens once and
                // not on every use.
                if (mDespawnHeld == null)
                {
                    mDespawnHeld = typeof(PlayerControllerB).GetMethod(
                        "DespawnHeldObject",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (mDespawnHeld != null)
                {
                    mDespawnHeld.Invoke(local, null);
                }
                else
                {
                    CozyPetPlugin.Log.LogWarning("[CozyPet] DespawnHeldObject not found; item kept.");
                }
            }
            catch (Exception e)
            {
                // Any failure while using up the item is only logged, and the item stays in hand.
                CozyPetPlugin.Log.LogWarning("[CozyPet] Using up the item failed: " + e.Message);
            }
        }

        /// Host: a request to feed this pet. Right kind raises hunger; the
        /// wrong kind upsets it instead, because giving dog food to a cat
        /// should feel wrong.
        private void HandleFeed(Pet p, ulong sender, byte kindByte)
        {
            // Wrong food costs 5 affection from the feeder, shows an angry bubble for 3 s and
            // sends a tip. Hunger is left unchanged, and the dislike clip plays only when the pet
            // has no other action (Action 0).
            bool wantDog = kindByte == (byte)SupplyKind.DogFood;
            bool rightSpecies = wantDog == (p.Species == PetSpecies.Dog);
            string feeder = KeyOf(PlayerById(sender));

            if (!rightSpecies)
            {
                // a plate for the wrong animal is rejected, not dumped on it
                p.AddAffection(feeder, -5);
                if (p.Action == 0)
                {
                    p.ForcedClip = "Dislike";
                    p.ForcedUntil = Time.time + 2.2f;
                    p.Anim = byte.MaxValue;
                    p.SetAnim("Dislike");
                }
                SetBubble(p, PetBubble.Angry, 3.0f);
                SendTip(sender, Tip.WrongFood, 0, p);
                MarkDirty(false);
                nextSend = 0f;
                return;
            }

            // Hunger is clamped at 100. Both warning flags are reset, so HostHunger can warn again
            // the next time the pet gets hungry or starves.
            p.Hunger = Mathf.Min(100f, p.Hunger + FoodAmount);
            p.HungryWarned = false;
            p.StarveWarned = false;
            // feeding is the easiest thing to repeat, so only the first feed a
            // day raises affection and only the first two give xp
            if (DailyLimit(p, "feed", feeder, 1))
            {
                p.AddAffection(feeder, 3);
            }
            if (DailyLimit(p, "feedxp", feeder, 2))
            {
                GrantXp(p, 15);
            }
            if (p.Action == 0 && p.Carried == null)
            {
                p.ForcedClip = "Eat";
                p.ForcedUntil = Time.time + 3f;
                p.Anim = byte.MaxValue;
                p.SetAnim("Eat");
            }
            SetBubble(p, PetBubble.Heart, ToastTime);
            SendTip(sender, Tip.Fed, 0, p);
            MarkDirty(true);
            nextSend = 0f;
        }

        // Counts one use of a per-day action for this player; false once the
        // daily maximum is reached.
        private static bool DailyLimit(Pet p, string what, string key, int max)
        {
            // The count is kept per action and per player under "action:player". With max 2, the
            // first two calls take it from 0 to 1 and 1 to 2 and return true, and the third
            // returns false. DayAffection clears these counts.
            string id = what + ":" + key;
            int used = p.AffToday.TryGetValue(id, out int count) ? count : 0;
            if (used >= max)
            {
                return false;
            }
            p.AffToday[id] = used + 1;
            return true;
        }

        // Hunger falls one point every 18 seconds while the ship is landed on
        // a moon. The hungry and starving warnings go to the leader once each,
        // and a food bubble shows every 15 seconds while the pet is hungry.
        private void HostHunger(Pet p, float dt)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.shipHasLanded && !round.inShipPhase)
            {
                // The timer only advances while landed and is not reset in orbit, so a partial
                // count carries over to the next landing.
                p.HungerTimer += dt;
                if (p.HungerTimer >= HungerTick)
                {
                    p.HungerTimer = 0f;
                    p.Hunger = Mathf.Max(0f, p.Hunger - 1f);
                    MarkDirty(false);
                }
            }
            // The warnings do not depend on landing and are re-armed only by feeding.
            if (p.Hunger <= HungryAt && !p.HungryWarned)
            {
                p.HungryWarned = true;
                SendTip(p.Leader, Tip.Hungry, 0, p);
            }
            if (p.Hunger <= 0f && !p.StarveWarned)
            {
                p.StarveWarned = true;
                // a separate, last warning once the pet is starving
                SendTip(p.Leader, Tip.Starving, 0, p);
            }
            // A food bubble appears only when no other bubble is showing, at most once every 15 s.
            if (p.Hunger <= HungryAt && p.Bubble == 0 && Time.time >= p.NextFoodBubble)
            {
                p.NextFoodBubble = Time.time + 15f;
                SetBubble(p, PetBubble.Food, 3.5f);
                nextSend = 0f;
            }
        }

        // Once a day: every live player gains a little affection, a hungry
        // pet costs its owner some, and the per-day tallies reset.
        private void DayAffection(Pet p)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts != null)
            {
                // Each controlled, living player gains 2 affection. If the pet is hungry, its
                // owner also loses 5, which nets to −3 for an owner who is alive.
                foreach (PlayerControllerB pl in round.allPlayerScripts)
                {
                    if (pl == null || !pl.isPlayerControlled || pl.isPlayerDead) continue;
                    p.AddAffection(KeyOf(pl), 2);
                }
            }
            if (p.Hunger <= HungryAt && !string.IsNullOrEmpty(p.OwnerKey))
            {
                p.AddAffection(p.OwnerKey, -5);
            }
            // Clearing the daily counts resets every DailyLimit cap for this pet.
            p.AffToday.Clear();
        }
    }
}
