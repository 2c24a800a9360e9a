/*
 * Moves pets between the building and the outside through paired entrances, walks them with a
 * NavMeshAgent and tracks how long each has been stuck. When a timer limit passes, the pet either
 * comes out of the entrance on the owner's side, waits behind a closed door or teleports near the
 * owner. Each entrance crossing and teleport also sets the carried item's isInFactory to match the
 * pet. For carried fainted pets, LateUpdate snaps each pet into its carrier's arms and applies arm
 * poses once per carrier per frame, while UpdateCarryHold maintains the armsHolding set that
 * HoldLayers reads. A key-toggled editor suspends game input, shows a preview camera behind the
 * local player and draws sliders that edit carry poses or carrier hold offsets until they are
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Moving between the building and the outside.
        // ------------------------------------------------------------------
        private float GoThroughEntrance(Pet p, PlayerControllerB owner, float dt)
        {
            Entrance entrance = EntranceFor(p);
            if (entrance == null)
            {
                // guardLogged is a set, so Add returns false on repeats and the warning appears
                // only once per pet and entrance signature; Fallback then takes over and the pet
                // reports no movement.
                if (guardLogged.Add(p.Id + ":noentr:" + entranceLogSig))
                    CozyPetPlugin.Log.LogWarning("[CozyPet] Pet #" + p.Id + " found no usable entrance (pet inside=" + p.Inside +
                                                 ", owner inside=" + owner.isInsideFactory + ", entrances " + Entrances().Count + ").");
                Fallback(p, owner, "no entrance found");
                return 0f;
            }

            // The door point is snapped onto the navmesh within 3 m so the agent has a reachable
            // goal; if sampling fails, the raw transform position is kept.
            Vector3 door = entrance.Point.position;
            if (NavMesh.SamplePosition(door, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                door = hit.position;

            float dist = FlatDistance(p.Go.transform.position, door);
            NavMeshAgent agent = p.Agent;
            // True when the agent's partial path has run to within 1.2 m of its end and the door
            // is under 5 m away, meaning the pet is as close as the navmesh allows.
            bool pathEndsHere = agent != null && agent.enabled && !agent.pathPending && agent.hasPath &&
                                agent.pathStatus == NavMeshPathStatus.PathPartial && agent.remainingDistance < 1.2f && dist < 5f;

            // Crossing needs a flat distance under 2.4 m (or a path that ends here) plus a height
            // gap under 3 m; a pet 2 m away flat but 4 m below the door keeps walking.
            if ((dist < 2.4f || pathEndsHere) && Mathf.Abs(p.Go.transform.position.y - door.y) < 3f)
            {
                Entrance other = Partner(entrance);
                // The pet appears 1.2 m in front of the linked entrance and faces that entrance's
                // yaw; the third PlaceAt argument is the side opposite the pet's current one.
                Vector3 exit = other.Point.position + other.Point.forward * 1.2f;
                PlaceAt(p, exit, !p.Inside);
                p.Go.transform.rotation = Quaternion.Euler(0f, other.Point.eulerAngles.y, 0f);
                if (p.Carried != null) p.Carried.isInFactory = p.Inside;
                // Resetting the stuck timer gives the next leg a fresh start instead of inheriting
                // time spent reaching this door.
                p.StuckFor = 0f;
                return 0f;
            }

            // Runs when farther than 7 m, otherwise uses 1.3 times walk speed; both are scaled by
            // SpeedMul, so a walk speed of 3 gives 3.9 before the multiplier.
            float speed = (dist > 7f ? CozyPetPlugin.RunSpeed.Value : CozyPetPlugin.WalkSpeed.Value * 1.3f) * SpeedMul(p);
            float moved = Walk(p, door, speed, owner, dt);

            // After more than 2.5 s of stuck time within 12 m of the door, the pet crosses anyway,
            // which happens before Walk's default 7 s limit sends it to Fallback.
            if (p.StuckFor > 2.5f && dist < 12f)
            {
                Entrance other = Partner(entrance);
                CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " uses the entrance from " + dist.ToString("0.0") + "m (path ends short of it).");
                PlaceAt(p, other.Point.position + other.Point.forward * 1.2f, !p.Inside);
                p.Go.transform.rotation = Quaternion.Euler(0f, other.Point.eulerAngles.y, 0f);
                if (p.Carried != null) p.Carried.isInFactory = p.Inside;
                p.StuckFor = 0f;
                return 0f;
            }
            return moved;
        }

        /// <summary>
        /// Returns the agent's current speed as the movement measure, or 0 while waiting at a door;
        /// the agent is dereferenced without a null check.
        /// </summary>
        private float Walk(Pet p, Vector3 target, float speed, PlayerControllerB owner, float dt)
        {
            NavMeshAgent agent = p.Agent;
            // During a door wait the agent is held still, but StuckFor keeps growing, so a door
            // that never opens ends in Fallback once DoorRescueAfter is exceeded.
            if (Time.time < p.DoorWaitUntil)
            {
                agent.isStopped = true;
                agent.velocity = Vector3.zero;
                p.StuckFor += dt;
                if (p.StuckFor > DoorRescueAfter) Fallback(p, owner, "door stays closed");
                return 0f;
            }

            agent.speed = speed;
            agent.isStopped = false;
            // Repaths at most every 0.5 s unless the goal has moved more than 1 m (a squared
            // distance over 1), so SetDestination is not issued every frame.
            if (Time.time >= p.NextRepath || (p.LastGoal - target).sqrMagnitude > 1f)
            {
                p.NextRepath = Time.time + 0.5f;
                p.LastGoal = target;
                agent.SetDestination(target);
            }

            float velocity = agent.velocity.magnitude;
            // Judged only once path calculation is done: either no path exists, or a partial path
            // is already within 1.2 m of its end.
            bool noWay = !agent.pathPending &&
                         (agent.pathStatus == NavMeshPathStatus.PathInvalid ||
                          (agent.pathStatus == NavMeshPathStatus.PathPartial && agent.remainingDistance < 1.2f));
            // Stuck time grows while slower than 0.25 m/s or with no way forward, and drains twice
            // as fast while moving, floored at 0; 3 s stuck followed by 1 s of movement leaves 1
            // s.
            if (velocity < 0.25f || noWay) p.StuckFor += dt;
            else p.StuckFor = Mathf.Max(0f, p.StuckFor - dt * 2f);

            // Near a closed door the limit becomes DoorRescueAfter; in every other stall it is 7
            // s.
            float giveUpAfter = BlockedByDoor(p) || ((noWay || velocity < 0.25f) && ClosedDoorNear(p.Go.transform.position, 3f))
                ? DoorRescueAfter
                : 7f;
            if (p.StuckFor > giveUpAfter) Fallback(p, owner, "stuck (" + agent.pathStatus + ")");
            return velocity;
        }

        private void Fallback(Pet p, PlayerControllerB owner, string why)
        {
            // StuckFor is cleared first, so the caller's timer restarts whatever happens next,
            // including when there is no owner and nothing else is done.
            p.StuckFor = 0f;
            if (owner == null) return;

            // The owner is on the other side: only entrances whose ToBuilding flag differs from
            // the owner's inside flag and that have a point are considered, and the one closest to
            // the owner in straight-line distance wins.
            if (owner.isInsideFactory != p.Inside)
            {
                Entrance best = null;
                float bestDist = float.MaxValue;
                foreach (Entrance e in Entrances())
                {
                    if (e.ToBuilding == owner.isInsideFactory || e.Point == null) continue;
                    float dist = Vector3.Distance(e.Point.position, owner.transform.position);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = e;
                    }
                }
                // If no entrance qualifies, control falls through; the sides differ, so the door
                // check below fails and the pet teleports.
                if (best != null)
                {
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " could not reach the door (" + why + "); it comes out of the entrance on the owner's side.");
                    PlaceAt(p, best.Point.position + best.Point.forward * 1.2f, owner.isInsideFactory);
                    p.Go.transform.rotation = Quaternion.Euler(0f, best.Point.eulerAngles.y, 0f);
                    if (p.Carried != null) p.Carried.isInFactory = p.Inside;
                    return;
                }
            }

            // With pet and owner both inside and a closed door between them, or one within 3.5 m
            // of the pet, the pet waits instead of being teleported past the door.
            if (owner.isInsideFactory == p.Inside && p.Inside &&
                (ClosedDoorBetween(p.Go.transform.position, owner.transform.position) || ClosedDoorNear(p.Go.transform.position, 3.5f)))
            {
                WaitBehindDoor(p);
                return;
            }

            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " could not walk (" + why + "); teleporting to the owner.");
            // The last resort puts the pet at a spot near the owner and uses the owner's inside
            // flag for its side.
            PlaceAt(p, SpotNearOwner(owner), owner.isInsideFactory);
            if (p.Carried != null) p.Carried.isInFactory = p.Inside;
        }

        // ------------------------------------------------------------------
        // Carrying a fainted pet.
        // ------------------------------------------------------------------
        private Pet MyCarriedPet()
        {
            // Returns the first pet found that CarriedByMe accepts, or null when the local player
            // carries none.
            foreach (Pet p in pets.Values)
                if (p != null && CarriedByMe(p)) return p;
            return null;
        }

        private void UpdateCarryHold(PlayerControllerB local, Pet carriedByMe)
        {
            // Collects the living carriers for this frame; a CarriedBy of Pet.NoCarrier marks a
            // pet no one carries.
            var now = new HashSet<PlayerControllerB>();
            foreach (Pet p in pets.Values)
            {
                if (p == null || p.CarriedBy == Pet.NoCarrier) continue;
                PlayerControllerB carrier = PlayerById(p.CarriedBy);
                if (carrier != null && !carrier.isPlayerDead) now.Add(carrier);
            }

            foreach (PlayerControllerB pl in now)
            {
                // HoldArms(true) runs once, when a carrier first enters armsHolding; after that,
                // KeepArms runs on every call.
                if (armsHolding.Add(pl)) CarryPoses.HoldArms(pl, true);
                else CarryPoses.KeepArms(pl);
            }

            // The predicate both releases and removes: dead carriers and players no longer
            // carrying are dropped, and their arms are released only if they hold no object.
            armsHolding.RemoveWhere(pl =>
            {
                if (now.Contains(pl)) return false;
                if (pl != null && pl.currentlyHeldObjectServer == null) CarryPoses.HoldArms(pl, false);
                return true;
            });
        }

        /// <summary>
        /// Runs after animation each frame, so placing pets in arms and posing arms overrides the
        /// animator's output.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                foreach (Pet p in pets.Values)
                {
                    if (p == null || p.Go == null || p.CarriedBy == Pet.NoCarrier) continue;
                    PlayerControllerB carrier = PlayerById(p.CarriedBy);
                    if (carrier == null) continue;
                    PlaceInArms(p, carrier);
                    // applied allows ApplyArms only once per carrier per frame, even if that
                    // player carries more than one pet.
                    if (applied.Add(carrier))
                        CarryPoses.ApplyArms(carrier, CarryPoses.For(p.Species), CarryPoses.ForFp(p.Species));
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining pets for this frame and is logged every time.
                CozyPetPlugin.Log.LogWarning("[CozyPet] Carry LateUpdate: " + e.Message);
            }
            finally
            {
                // Clearing in finally keeps a thrown frame from leaving carriers marked as already
                // posed in the next frame.
                applied.Clear();
            }
        }

        internal void HoldLayers(PlayerControllerB pl)
        {
            // Acts only for players currently in armsHolding.
            if (pl == null || !armsHolding.Contains(pl)) return;
            Animator anim = pl.playerBodyAnimator;
            if (anim == null) return;
            try
            {
                // The field lookup happens once and its result is cached even when it is null, so
                // a missing field is silently skipped afterwards.
                if (!upperLooked)
                {
                    upperLooked = true;
                    fUpperWeight = typeof(PlayerControllerB).GetField("upperBodyAnimationsWeight",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                fUpperWeight?.SetValue(pl, 1f);

                // A missing layer returns -1 and is skipped; the two-handed layer is set to 1 or 0
                // according to EngineTwoHandedAnim.
                int right = anim.GetLayerIndex("HoldingItemsRightHand");
                if (right >= 0) anim.SetLayerWeight(right, 1f);
                int both = anim.GetLayerIndex("HoldingItemsBothHands");
                if (both >= 0) anim.SetLayerWeight(both, CarryPoses.EngineTwoHandedAnim ? 1f : 0f);
            }
            catch (Exception e)
            {
                // The warning is logged once; later failures are swallowed.
                if (!holdLayerWarned)
                {
                    holdLayerWarned = true;
                    CozyPetPlugin.Log.LogWarning("[CozyPet] Hold layers: " + e.Message);
                }
            }
        }

        // ------------------------------------------------------------------
        // Carry pose editor.
        // ------------------------------------------------------------------
        private void PoseEditorInput(PlayerControllerB local)
        {
            if (!PoseOpen)
            {
                // Opens only when enabled in config, the player is alive, no naming menu, other
                // menu, chat or terminal is open, and the key is pressed.
                if (CozyPetPlugin.PoseEditorEnabled == null || !CozyPetPlugin.PoseEditorEnabled.Value) return;
                if (local != null && !local.isPlayerDead && !NamingOpen && !MenuOpen && !local.isTypingChat && !local.inTerminalMenu &&
                    CozyPetPlugin.PoseEditorKey != null && Keys.Pressed(CozyPetPlugin.PoseEditorKey.Value))
                    OpenPoseEditor(local);
                return;
            }

            // The toggle key closes the editor only more than 0.2 s after it opened; this keeps
            // the press that opened it from also closing it.
            if (local == null || local.isPlayerDead || Keys.Pressed("escape") ||
                (Keys.Pressed(CozyPetPlugin.PoseEditorKey.Value) && Time.unscaledTime > poseOpenedAt + 0.2f))
            {
                ClosePoseEditor();
                return;
            }

            // Game input is turned off again every 0.5 s while the editor is open, and the cursor
            // is unlocked and shown every frame.
            if (Time.unscaledTime >= poseInputBlock)
            {
                poseInputBlock = Time.unscaledTime + 0.5f;
                SetGameInput(false, local);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UpdatePoseCamera(local);
        }

        private void OpenPoseEditor(PlayerControllerB local)
        {
            PoseOpen = true;
            // The editor opens in third-person preview mode.
            poseTp = true;
            poseOpenedAt = Time.unscaledTime;
            poseInputBlock = Time.unscaledTime + 0.5f;
            SetGameInput(false, local);
            CozyPetPlugin.Log.LogInfo("[CozyPet] Carry arm editor opened.");
        }

        private void ClosePoseEditor()
        {
            PoseOpen = false;
            // The camera is turned off and the body restored before game input is re-enabled;
            // MenuClosedAt records the close time.
            SetPreviewCamera(false, LocalPlayer);
            SetGameInput(true, LocalPlayer);
            MenuClosedAt = Time.unscaledTime;
        }

        private void SetPreviewCamera(bool on, PlayerControllerB local)
        {
            // The camera is created once, kept across scene loads and then only toggled.
            if (on && poseCamGo == null)
            {
                poseCamGo = new GameObject("CozyPet_PosePreviewCamera");
                Object.DontDestroyOnLoad(poseCamGo);
                poseCam = poseCamGo.AddComponent<Camera>();
                poseCam.fieldOfView = 55f;
                poseCam.nearClipPlane = 0.05f;
                poseCam.farClipPlane = 80f;
            }
            if (poseCamGo != null) poseCamGo.SetActive(on);
            if (local == null) return;

            try
            {
                // bodyTouched makes the original shadow mode and arms state be saved once when the
                // preview turns on and restored once when it turns off, so per-frame calls do not
                // overwrite the saved values.
                if (on && !bodyTouched)
                {
                    bodyTouched = true;
                    bodyShadowWas = local.thisPlayerModel != null ? local.thisPlayerModel.shadowCastingMode : ShadowCastingMode.On;
                    armsWere = local.thisPlayerModelArms == null || local.thisPlayerModelArms.enabled;
                    // ShadowCastingMode.On renders the body mesh as well as its shadow, and the
                    // separate arms model is hidden for the preview.
                    if (local.thisPlayerModel != null) local.thisPlayerModel.shadowCastingMode = ShadowCastingMode.On;
                    if (local.thisPlayerModelArms != null) local.thisPlayerModelArms.enabled = false;
                }
                else if (!on && bodyTouched)
                {
                    bodyTouched = false;
                    if (local.thisPlayerModel != null) local.thisPlayerModel.shadowCastingMode = bodyShadowWas;
                    if (local.thisPlayerModelArms != null) local.thisPlayerModelArms.enabled = armsWere;
                }
            }
            catch
            {
            }
        }

        private void UpdatePoseCamera(PlayerControllerB local)
        {
            // The preview is shown only in third-person mode; SetPreviewCamera is called every
            // frame with that flag.
            bool show = PoseOpen && poseTp && local != null;
            SetPreviewCamera(show, local);
            if (!show || poseCam == null) return;

            if (local.gameplayCamera != null)
            {
                // Depth 10 above the gameplay camera draws the preview on top, and the culling
                // mask adds the body's layer so the player model is visible.
                poseCam.depth = local.gameplayCamera.depth + 10f;
                int bodyLayer = local.thisPlayerModel != null ? local.thisPlayerModel.gameObject.layer : 0;
                poseCam.cullingMask = local.gameplayCamera.cullingMask | (1 << bodyLayer);
            }

            Vector3 lookAt = local.transform.position + Vector3.up * 1.1f;
            // The camera orbits 145° from the player's yaw, 2 m out and 1.45 m up, and looks at a
            // point 1.1 m above the feet; at yaw 0 the offset is about (1.15, 1.45, -1.64), which
            // is behind and to the right.
            Quaternion around = Quaternion.Euler(0f, local.transform.eulerAngles.y + 145f, 0f);
            poseCamGo.transform.position = local.transform.position + around * new Vector3(0f, 1.45f, 2f);
            poseCamGo.transform.rotation = Quaternion.LookRotation(lookAt - poseCamGo.transform.position, Vector3.up);
        }

        private static void PeStyles(float k)
        {
            // Styles and the 1×1 background texture are built once, on the first call; font sizes
            // are rescaled by k on every call, so k = 1 gives a label size of 18.
            if (peBox == null)
            {
                var tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, new Color(0.13f, 0.1f, 0.09f, 0.92f));
                tex.Apply();
                peBox = new GUIStyle(GUI.skin.box) { normal = { background = tex } };
                peLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
                peSmall = new GUIStyle(peLabel) { wordWrap = true };
                peTitle = new GUIStyle(peLabel) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                peValue = new GUIStyle(peLabel) { alignment = TextAnchor.MiddleRight };
                peButton = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter };
                foreach (GUIStyle s in new[] { peLabel, peSmall, peTitle, peButton, peValue })
                    if (HudFont != null) s.font = HudFont;
                peLabel.normal.textColor = new Color(1f, 0.93f, 0.85f);
                peValue.normal.textColor = new Color(1f, 0.82f, 0.55f);
                peSmall.normal.textColor = new Color(0.85f, 0.78f, 0.7f);
                peTitle.normal.textColor = new Color(1f, 0.82f, 0.55f);
            }
            peLabel.fontSize = Mathf.RoundToInt(18f * k);
            peValue.fontSize = Mathf.RoundToInt(18f * k);
            peSmall.fontSize = Mathf.RoundToInt(14f * k);
            peTitle.fontSize = Mathf.RoundToInt(22f * k);
            peButton.fontSize = Mathf.RoundToInt(17f * k);
        }

        private void DrawPoseEditor()
        {
            // The scale follows screen height relative to 1080 and is clamped to 0.7–2; a
            // 720-pixel screen gives 0.667, which is raised to 0.7.
            float k = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            PeStyles(k);
            PlayerControllerB local = LocalPlayer;
            // While the local player holds a carrier item, the carrier hold editor is drawn
            // instead.
            if (local != null && local.currentlyHeldObjectServer is PetSupplyItem supply && PetItems.IsCarrier(supply.Kind))
            {
                DrawCarrierHoldEditor(k);
                return;
            }

            Pet pet = MyCarriedPet();
            float w = 430f * k;
            // The panel is 190 or 640 units tall, scaled, capped at screen height minus 40,
            // centred vertically and placed 20 units from the left.
            float h = Mathf.Min(Screen.height - 40f, (pet == null ? 190 : 640) * k);
            var box = new Rect(20f * k, Screen.height * 0.5f - h * 0.5f, w, h);
            GUI.Box(box, GUIContent.none, peBox);
            GUILayout.BeginArea(new Rect(box.x + 14f * k, box.y + 10f * k, w - 28f * k, h - 20f * k));
            GUILayout.Label(CozyPetPlugin.T("안는 모양 [F5]", "Carry pose [F5]"), peTitle, GUILayout.Height(32f * k));

            if (pet == null)
            {
                GUILayout.Label(CozyPetPlugin.T("기절한 펫을 안고 있을 때 바꿀 수 있어요.", "Carry a fainted pet first."), peSmall);
                GUILayout.FlexibleSpace();
                // The test button appears only for the host with TestKeys enabled.
                if (IsHost && CozyPetPlugin.TestKeys != null && CozyPetPlugin.TestKeys.Value &&
                    GUILayout.Button(CozyPetPlugin.T("테스트: 가까운 내 펫 기절시켜 안기", "Test: faint my nearest pet and pick it up"), peButton, GUILayout.Height(34f * k)))
                    TestFaintAndCarry(local);
                if (GUILayout.Button(CozyPetPlugin.T("닫기", "Close"), peButton, GUILayout.Height(34f * k)))
                    ClosePoseEditor();
                GUILayout.EndArea();
                return;
            }

            ViewToggle(k);
            // The second argument selects the first-person pose when poseTp is false; the sliders
            // below write through ref into this pose's fields.
            CarryPose pose = CarryPoses.For(pet.Species, !poseTp);
            GUILayout.Label(poseTp
                ? CozyPetPlugin.T("지금 바꾸는 것: 친구들이 보는 모양 (3인칭). 0이 V형 엔진과 똑같아요.", "Editing: how others see you (3rd person). 0 = the V-type engine pose.")
                : CozyPetPlugin.T("지금 바꾸는 것: 내 화면 (1인칭). 0이 V형 엔진과 똑같아요.", "Editing: your own view (1st person). 0 = the V-type engine pose."), peSmall);
            GUILayout.Space(2f * k);

            Section(CozyPetPlugin.T("왼팔", "Left arm"), k);
            // Arm values are whole degrees from -40 to 60 (spread -30 to 40); pet offsets below
            // are metres within ±0.4.
            Row(CozyPetPlugin.T("높이", "Height"), ref pose.LeftRaise, -40f, 60f, k, false);
            Row(CozyPetPlugin.T("벌리기", "Spread"), ref pose.LeftSpread, -30f, 40f, k, false);
            Row(CozyPetPlugin.T("팔꿈치", "Elbow"), ref pose.LeftElbow, -40f, 60f, k, false);
            Section(CozyPetPlugin.T("오른팔", "Right arm"), k);
            Row(CozyPetPlugin.T("높이", "Height"), ref pose.RightRaise, -40f, 60f, k, false);
            Row(CozyPetPlugin.T("벌리기", "Spread"), ref pose.RightSpread, -30f, 40f, k, false);
            Row(CozyPetPlugin.T("팔꿈치", "Elbow"), ref pose.RightElbow, -40f, 60f, k, false);
            Section(CozyPetPlugin.T("펫 위치", "Pet position"), k);
            Row(CozyPetPlugin.T("높낮이", "Up / down"), ref pose.PetUp, -0.4f, 0.4f, k, true);
            Row(CozyPetPlugin.T("좌우", "Left / right"), ref pose.PetSide, -0.4f, 0.4f, k, true);
            Row(CozyPetPlugin.T("앞뒤", "Near / far"), ref pose.PetForward, -0.4f, 0.4f, k, true);

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(CozyPetPlugin.T("저장", "Save"), peButton, GUILayout.Height(36f * k)))
            {
                // After saving, the status line shows the confirmation for 2.5 s and then returns
                // to the hint.
                CarryPoses.Save();
                poseSavedMsg = CozyPetPlugin.T("저장했어요", "Saved");
                poseSavedUntil = Time.unscaledTime + 2.5f;
            }
            if (GUILayout.Button(CozyPetPlugin.T("엔진 모양으로", "Engine pose"), peButton, GUILayout.Height(36f * k)))
                CarryPoses.Reset(pet.Species, !poseTp);
            if (GUILayout.Button(CozyPetPlugin.T("닫기", "Close"), peButton, GUILayout.Height(36f * k)))
                ClosePoseEditor();
            GUILayout.EndHorizontal();
            GUILayout.Label(Time.unscaledTime < poseSavedUntil
                ? poseSavedMsg
                : CozyPetPlugin.T("1인칭·3인칭, 강아지·고양이 따로 저장돼요", "1st / 3rd person, dog / cat saved separately"), peSmall, GUILayout.Height(22f * k));
            GUILayout.EndArea();
        }

        private void DrawCarrierHoldEditor(float k)
        {
            float w = 430f * k;
            float h = Mathf.Min(Screen.height - 40f, 560f * k);
            var box = new Rect(20f * k, Screen.height * 0.5f - h * 0.5f, w, h);
            GUI.Box(box, GUIContent.none, peBox);
            GUILayout.BeginArea(new Rect(box.x + 14f * k, box.y + 10f * k, w - 28f * k, h - 20f * k));
            GUILayout.Label(CozyPetPlugin.T("이동장 드는 모양 [F5]", "Carrier hold [F5]"), peTitle, GUILayout.Height(32f * k));
            ViewToggle(k);

            bool firstPerson = !poseTp;
            GUILayout.Label(poseTp
                ? CozyPetPlugin.T("지금 바꾸는 것: 친구들이 보는 모양 (3인칭). 강아지·고양이 이동장 같이 적용돼요.", "Editing: how others see you (3rd person). Dog and cat carriers share it.")
                : CozyPetPlugin.T("지금 바꾸는 것: 내 화면 (1인칭). 강아지·고양이 이동장 같이 적용돼요.", "Editing: your own view (1st person). Dog and cat carriers share it."), peSmall);

            // Vector3 is a struct, so the sliders edit local copies that are written back to
            // PetItems just below.
            Vector3 pos = firstPerson ? PetItems.HoldPosFp : PetItems.HoldPos;
            Vector3 rot = firstPerson ? PetItems.HoldRotFp : PetItems.HoldRot;
            Section(CozyPetPlugin.T("위치", "Position"), k);
            Row("X", ref pos.x, -1f, 1f, k, true);
            Row("Y", ref pos.y, -1f, 1f, k, true);
            Row("Z", ref pos.z, -1f, 1f, k, true);
            Section(CozyPetPlugin.T("회전", "Rotation"), k);
            // Rotation uses whole degrees from -180 to 180; position uses centimetre steps within
            // ±1 m.
            Row("X", ref rot.x, -180f, 180f, k, false);
            Row("Y", ref rot.y, -180f, 180f, k, false);
            Row("Z", ref rot.z, -180f, 180f, k, false);
            if (firstPerson)
            {
                PetItems.HoldPosFp = pos;
                PetItems.HoldRotFp = rot;
            }
            else
            {
                PetItems.HoldPos = pos;
                PetItems.HoldRot = rot;
            }

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(CozyPetPlugin.T("저장", "Save"), peButton, GUILayout.Height(36f * k)))
            {
                PetItems.SaveCarrierHold();
                poseSavedMsg = CozyPetPlugin.T("저장했어요", "Saved");
                poseSavedUntil = Time.unscaledTime + 2.5f;
            }
            if (GUILayout.Button(CozyPetPlugin.T("처음 값으로", "Default"), peButton, GUILayout.Height(36f * k)))
            {
                // Only the current view is reset, and it is not persisted until Save is pressed.
                if (firstPerson)
                {
                    PetItems.HoldPosFp = PetItems.HoldDefaultPosFp;
                    PetItems.HoldRotFp = PetItems.HoldDefaultRotFp;
                }
                else
                {
                    PetItems.HoldPos = PetItems.HoldDefaultPos;
                    PetItems.HoldRot = PetItems.HoldDefaultRot;
                }
            }
            if (GUILayout.Button(CozyPetPlugin.T("닫기", "Close"), peButton, GUILayout.Height(36f * k)))
                ClosePoseEditor();
            GUILayout.EndHorizontal();
            GUILayout.Label(Time.unscaledTime < poseSavedUntil
                ? poseSavedMsg
                : CozyPetPlugin.T("1인칭·3인칭 따로 저장돼요", "1st / 3rd person saved separately"), peSmall, GUILayout.Height(22f * k));
            GUILayout.EndArea();
        }

        /// <summary>
        /// Reads poseTp from the Active instance, so it is false whenever no instance is active.
        /// </summary>
        internal static bool PreviewOutside => PoseOpen && Active != null && Active.poseTp;

        private void ViewToggle(float k)
        {
            // The two toggles act as a radio pair; clicking either sets poseTp.
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!poseTp, CozyPetPlugin.T("내 화면 (1인칭)", "My view (1st)"), peButton, GUILayout.Height(30f * k)))
                poseTp = false;
            if (GUILayout.Toggle(poseTp, CozyPetPlugin.T("밖에서 (3인칭)", "Outside (3rd)"), peButton, GUILayout.Height(30f * k)))
                poseTp = true;
            GUILayout.EndHorizontal();
        }

        private static void Section(string title, float k)
        {
            GUILayout.Space(4f * k);
            GUILayout.Label(title, peValue, GUILayout.Height(24f * k));
        }

        /// <summary>
        /// Draws a labelled slider and snaps the result.
        /// </summary>
        private static void Row(string label, ref float v, float min, float max, float k, bool metres)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, peLabel, GUILayout.Width(96f * k), GUILayout.Height(26f * k));
            GUILayout.BeginVertical();
            GUILayout.Space(9f * k);
            v = GUILayout.HorizontalSlider(v, min, max);
            GUILayout.EndVertical();
            // Metre values snap to 0.01, so 0.237 becomes 0.24 and is shown as "24cm"; angles snap
            // to whole degrees, so 12.6 is shown as "13°".
            v = metres ? Mathf.Round(v * 100f) / 100f : Mathf.Round(v);
            string shown = metres ? Mathf.RoundToInt(v * 100f) + "cm" : Mathf.RoundToInt(v) + "°";
            GUILayout.Label(shown, peValue, GUILayout.Width(64f * k), GUILayout.Height(26f * k));
            GUILayout.EndHorizontal();
        }
    }
}
