/*
 * Handles several pet systems: timed speech bubbles set by the host and drawn by each client, hits
 * reported by clients and applied by the host, carrying fainted pets in both hands, pets left
 * behind at takeoff, recovery on a cushion, and the nearest hostile monster for a pet. Clients
 * send requests through SendRequest, and host handlers such as HandleHit, CarryRequest and
 * PutDownCarried change the shared pets, then call MarkDirty and reset nextSend to 0. A pet's
 * CarriedBy holds the carrier's client id, and Pet.NoCarrier means nobody carries it. LeftToDie
 * only collects lost pets into lostPets, and RemoveLostPets later destroys them and clears the
 * list. UpdateSurvivorLatch must run while the ship is landed, because LeftToDie reads
 * survivorAtTakeoff only once the ship phase has begun.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace CozyPet
{
    // Carrying: a held pet adds carry weight and takes both hands. A fainted
    // pet can be picked up, carried around, and put down on a cushion or the
    // floor; one left behind when the ship leaves is lost.
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// HitDamage is both the top of the force range a client may report and the base damage per
        /// point of force; HitAffection is added once to the hitter's affection for each hit the
        /// host accepts.
        /// </summary>
        const int HitDamage = 10, HitAffection = -15;
        /// <summary>
        /// Added to the local player's carryWeight once when carrying starts and taken off once
        /// when it ends.
        /// </summary>
        const float CarryWeight = 0.25f;

        // Share of MaxHp at which a fainted pet resting on a cushion comes round.
        const float WakeAt = 0.3f;

        /// <summary>
        /// Whether CarryWeight is currently applied, so the weight changes only on a transition and
        /// is never added twice.
        /// </summary>
        bool carryWeightOn;
        float carryStartedAt;

        /// <summary>
        /// Reflection handles looked up on first use in SwitchToFreeSlot and cached after that.
        /// </summary>
        static MethodInfo mSwitchSlot;
        static MethodInfo mSwitchSlotRpc;

        /// <summary>
        /// Next time NearestFoe may refresh enemyCache; all pets share one scan per second.
        /// </summary>
        float nextEnemyScan;
        static MethodInfo mHitEnemy;
        const float CatNotice = 11f;
        const float ShipSafeRadius = 14f;          // metres from the ship where a fainted pet is safe
        const float CatFleeMul = 1.45f;
        const float CatHitRange = 1.0f, CatDodge = 0.45f;
        const float DogDodge = 0.2f;
        const float DogFleeNotice = 6f;
        const float DogFleeMul = 0.85f;
        const float DogHitRange = 1.9f;
        const float DogFleeHitRange = 1.3f;
        const float DogFleeAt = 0.4f;
        const int CatDamage = 8;
        const int DogDamage = 8;
        const float CatSafeFar = 18f;
        const float DogSafeFar = 13f;
        NavMeshPath fleePath;
        static FieldInfo fTargetPlayer;
        static FieldInfo fMoveTowards;
        static MethodInfo mStartSearch;

        float nextCushionScan;
        const string MsgCush = "raldabex.cozypet.cush.1";
        float nextCushSync;
        float nextLegacyCheck;
        static PetCushionFurniture[] cushionListScan;
        static float nextCushionListScan;
        static Mesh bowlMesh;
        static Material[] dogBowlMats;
        static Material[] catBowlMats;

        const float DoorRescueAfter = 45f;
        float nextGuardScan;
        static FieldInfo fBigDoorOpen;
        static FieldInfo fIsBigDoor;
        static bool bigReflect;
        static FieldInfo fDoorObstacle;
        float nextAnimDoorScan;
        float nextGlassScan;

        string freshCheckedSlot;
        int checkStep;
        bool freshSlot;
        float checkStartedAt;
        static System.Type es3;

        static Texture2D arrowTex;
        static GUIStyle locStyle;
        const string MsgFx = "raldabex.cozypet.fx.2";
        static MethodInfo mLineOfSight;
        static AudioClip damageThud;
        static bool thudSearched;

        internal static bool NamingOpen;
        int namingFocusFrames;
        float namingOpenedAt;
        float nextInputBlock;
        GUIStyle fieldStyle;
        GUIStyle plainText;
        Texture2D fieldBg;
        Texture2D fieldFocusBg;
        Texture2D btnMain;
        Texture2D btnSub;
        static FieldInfo playerInputField;
        static FieldInfo playerActionsField;

        float nextDoorScan;
        static FieldInfo fDoorOpened;
        static FieldInfo fDoorLocked;
        static MethodInfo mOpenAsEnemy;
        static bool doorReflect;
        static bool doorWarned;
        bool doorsReported;
        float nextEntranceScan;
        string entranceLogSig;

        internal static bool PoseOpen;
        bool poseTp;
        GameObject poseCamGo;
        Camera poseCam;
        ShadowCastingMode bodyShadowWas;
        bool bodyTouched;
        float poseInputBlock;
        float poseOpenedAt;
        static GUIStyle peBox;
        static GUIStyle peLabel;
        static GUIStyle peButton;
        static GUIStyle peTitle;
        static GUIStyle peSmall;
        static GUIStyle peValue;
        string poseSavedMsg;
        float poseSavedUntil;
        static FieldInfo fUpperWeight;
        static bool upperLooked;
        static bool holdLayerWarned;

        bool stRunning;
        bool stDoneThisLanding;
        bool stTextDone;
        int stPass;
        int stFail;
        int stSkip;

        const float HungerTick = 18f;
        const float HungryAt = 30f;
        const float FoodAmount = 60f;
        float nextSupplyUse;
        static MethodInfo mDespawnHeld;

        public static PetWorld Active;
        public static bool MenuOpen;
        int menuHighlight;
        int menuStart;

        const string MsgState = "raldabex.cozypet.state.9";
        const string MsgRequest = "raldabex.cozypet.req.6";
        const string MsgTip = "raldabex.cozypet.tip.5";
        const string MsgName = "raldabex.cozypet.name.1";
        const string MsgDrop = "raldabex.cozypet.drop.1";
        static float nextEnsure;
        /// <summary>
        /// Used for the local client id; while it is null, CarriedByMe is false for every pet.
        /// </summary>
        NetworkManager network;
        float nextSend;
        float menuUntil;
        float nextItemScan;

        double perfTick;
        double perfTickMax;
        double perfGui;
        double perfGuiMax;
        int perfFrames;
        float perfNext;

        static bool reportedHidden;
        static FieldInfo hitGroundField;
        static MethodInfo playDropSfx;
        static MethodInfo setInElevator;

        static GUIStyle toastStyle;
        static GUIStyle shadowStyle;
        static GUIStyle menuStyle;
        static GUIStyle menuTitle;
        static Texture2D toastBg;
        static int styleHeight;
        static Font hudFont;
        static ToastItem toastCur;
        static float toastStart;
        static float toastUntil;
        const float ToastTime = 2.6f;
        const int MenuRows = 5;

        NavMeshPath searchPath;
        bool dirty;
        float nextAutoSave;
        string loadedSlot;
        bool wasLeaving;
        float dayBonusAt;

        // ---- speech bubbles (host) ------------------------------------------

        static void SetBubble(Pet p, PetBubble b, float secs)
        {
            // A bubble is its byte code plus an expiry time; HostBubbles clears it once the expiry
            // has passed.
            p.SetBubbleLocal((byte)b);
            p.BubbleUntil = Time.time + secs;
        }

        void HostBubbles(Pet p, float dt)
        {
            // Clears an expired bubble and zeroes nextSend, as every state change in this part
            // does.
            if (p.Bubble != (byte)PetBubble.None && Time.time > p.BubbleUntil)
            {
                p.SetBubbleLocal((byte)PetBubble.None);
                nextSend = 0f;
            }
            // Hurt means below half of MaxHp. With MaxHp 100, Hp 49 is hurt and Hp 50 is not. A
            // MaxHp of 0 never counts as hurt.
            bool hurt = p.MaxHp > 0 && p.Hp < p.MaxHp * 0.5f;
            // A hurt bubble only replaces an empty one and is throttled to one every 12 s, shown
            // for 3.5 s.
            if (p.Bubble == (byte)PetBubble.None && hurt && Time.time >= p.NextHurtBubble)
            {
                p.NextHurtBubble = Time.time + 12f;
                SetBubble(p, PetBubble.Hurt, 3.5f);
                nextSend = 0f;
            }
        }

        // ---- a hit pet ------------------------------------------------------

        // Client side: ask the host to apply a hit of the given force.
        internal void ReportHit(Pet p, int force)
        {
            if (p == null) return;
            // Force is clamped to 1..HitDamage (1..10) so it fits the byte argument, and a client
            // cannot report more than 10.
            SendRequest(Req.Hit, (byte)Mathf.Clamp(force, 1, HitDamage), p.Id);
        }

        void HandleHit(Pet p, ulong sender, byte force)
        {
            // A per-sender cooldown of 0.4 s drops repeated hits from the same client. Other
            // clients have their own entries, so their hits still count.
            if (p.HitCooldown.TryGetValue(sender, out float until) && Time.time < until) return;
            p.HitCooldown[sender] = Time.time + 0.4f;

            // Damage is 10 × force, held between 10 and 30. Force 2 gives 20, force 5 gives 50 and
            // is capped to 30, and force 0 is raised to 1 and gives 10.
            int dmg = Mathf.Clamp(HitDamage * Mathf.Max(1, force), HitDamage, 30);
            // HP is floored at 1, so hitting alone cannot take a pet to 0.
            p.Hp = Mathf.Max(1, p.Hp - dmg);
            p.AddAffection(KeyOf(PlayerById(sender)), HitAffection);
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " was hit by client " + sender + " (-" + dmg + " HP, now " + p.Hp + ")");

            // An idle pet plays the hit clip, then sulks for a moment.
            if (p.Action == 0)
            {
                p.ForcedClip = "Hit";
                // The forced clip lasts the model's Hit clip length, or 0.6 s when there is no
                // model.
                p.ForcedUntil = Time.time + (p.Model != null ? p.Model.ClipDuration("Hit") : 0.6f);
                p.Anim = 255;
                p.SetAnim("Hit");
                p.HoldClip = "Dislike";
                // Dislike is held for 1.6 s after the Hit clip ends, which gives the sulk.
                p.HoldUntil = p.ForcedUntil + 1.6f;
            }
            SetBubble(p, PetBubble.Angry, 3f);
            // Pushes the next hurt bubble at least 4 s out, so it cannot appear just as the 3 s
            // angry bubble expires.
            p.NextHurtBubble = Time.time + 4f;

            SendTip(sender, Tip.HitPet, 0, p);
            MarkDirty(false);
            nextSend = 0f;
        }

        // The camera bubbles are drawn for: the local player's own camera
        // while alive, otherwise the round's active camera.
        static Camera ViewCamera()
        {
            var sor = StartOfRound.Instance;
            var pl = LocalPlayer;
            // A dead or missing local player falls through to the round's active camera (such as a
            // spectator view), then to Camera.main.
            if (pl != null && !pl.isPlayerDead && pl.gameplayCamera != null) return pl.gameplayCamera;
            if (sor != null && sor.activeCamera != null) return sor.activeCamera;
            return Camera.main;
        }

        // ---- speech bubbles: world overlay, client side ---------------------

        void DrawBubbles()
        {
            var cam = ViewCamera();
            if (cam == null) return;
            // Pixel sizes below are tuned for a 1080-pixel-tall screen and scale by em with the
            // real height.
            float em = Screen.height / 1080f;
            // The occlusion linecast uses the game's room and collider mask, or every layer (-1)
            // when there is no round.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

            foreach (var p in pets.Values)
            {
                if (p.Bubble == (byte)PetBubble.None || p.Go == null) continue;
                // The local carrier's own pet sits in their arms, so its bubble is skipped unless
                // PreviewOutside is set.
                if (CarriedByMe(p) && !PreviewOutside) continue;
                var tex = Ui(p.Bubble == (byte)PetBubble.Heart ? "bubble_heart"
                          : p.Bubble == (byte)PetBubble.Angry ? "bubble_angry"
                          : p.Bubble == (byte)PetBubble.Food ? "bubble_food"
                          : "bubble_hurt", true);
                if (tex == null) continue;

                // The anchor sits 0.78 m above the pet, scaled by the pet's size.
                Vector3 anchor = p.Go.transform.position + Vector3.up * (0.78f * p.Scale);
                float dist = Vector3.Distance(cam.transform.position, anchor);
                if (dist > 28f) continue;
                Vector3 vp = cam.WorldToViewportPoint(anchor);
                // Points behind or almost at the camera (z ≤ 0.05) are skipped, and so are points
                // outside a small margin around the screen.
                if (vp.z <= 0.05f || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.2f) continue;
                // Any hit between the camera and the anchor means the bubble is hidden behind a
                // wall or object.
                if (Physics.Linecast(cam.transform.position, anchor, mask, QueryTriggerInteraction.Ignore)) continue;

                // A short pop on appearing, then a gentle bob.
                float t = Mathf.Clamp01((Time.unscaledTime - p.BubbleShownAt) / 0.22f);
                // The scale grows from 0.4 at t=0 through about 0.79 at t=0.5 to 1 at t=1, with a
                // small sine bump on the way.
                float overshoot = 1f + 0.18f * Mathf.Sin(t * Mathf.PI) * (1f - t) + (t < 1f ? (t - 1f) * 0.6f : 0f);
                float bob = Mathf.Sin(Time.unscaledTime * 3f) * 3f * em;

                // The base width is 150/dist pixels, clamped to 26..95. At 3 m it is 50, closer
                // than 1.5 m it is capped at 95, and at 10 m it is raised to 26. It then scales
                // with em and the pop, which is never below 0.3.
                float bw = Mathf.Clamp(150f / Mathf.Max(dist, 1.5f), 26f, 95f) * em * Mathf.Max(0.3f, overshoot);
                // Height follows the texture's aspect ratio.
                float bh = bw * tex.height / tex.width;
                // The x offset of 0.42 × width puts the bubble slightly right of the anchor.
                float x = vp.x * Screen.width - bw * 0.42f;
                // GUI y counts from the top, so the viewport y is flipped, and the bubble's bottom
                // edge sits at the anchor plus the bob.
                float y = (1f - vp.y) * Screen.height - bh + bob;

                Color prev = GUI.color;
                // Alpha fades in by t ≈ 0.67, about 0.15 s, and fades out between 24 m and the 28
                // m cutoff.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(t * 1.5f) * Mathf.Clamp01((28f - dist) / 4f));
                GUI.DrawTexture(new Rect(x, y, bw, bh), tex);
                GUI.color = prev;
            }
        }

        // While the ship is landed, remember whether anybody is still alive.
        void UpdateSurvivorLatch()
        {
            var sor = StartOfRound.Instance;
            // Updates only while landed and not leaving, so the value stays frozen through takeoff
            // and the ship phase, when LeftToDie reads it.
            if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving || sor.inShipPhase) return;
            bool anyAlive = false;
            if (sor.allPlayerScripts != null)
            {
                foreach (var pl in sor.allPlayerScripts)
                {
                    if (pl != null && pl.isPlayerControlled && !pl.isPlayerDead)
                    {
                        anyAlive = true;
                        break;
                    }
                }
            }
            // There must be a controlled living player, and the round must not report all players
            // dead.
            survivorAtTakeoff = anyAlive && !sor.allPlayersDead;
        }

        internal static Vector3 HoldPoint(PlayerControllerB pl)
        {
            // The forward vector is flattened so looking up or down does not tilt the hold point.
            // If it is near zero, world forward is used.
            var f = pl.transform.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f.Normalize();
            return pl.transform.position + f * 0.5f + Vector3.up * 0.95f;
        }

        bool CarriedByMe(Pet p)
        {
            // Pet.NoCarrier is the "not carried" marker, so it never matches a real local id.
            return p.CarriedBy != Pet.NoCarrier && network != null && p.CarriedBy == network.LocalClientId;
        }

        // ---- held-pet weight ------------------------------------------------

        void UpdateCarryWeight()
        {
            var pl = LocalPlayer;
            if (pl == null) { carryWeightOn = false; return; }

            // Takes the first pet carried by the local client; CarryRequest allows one pet per
            // player.
            Pet held = null;
            foreach (var p in pets.Values)
            {
                if (p != null && CarriedByMe(p)) { held = p; break; }
            }
            bool on = held != null;

            // Runs every frame, including with held null, so the hold state can also be cleared.
            UpdateCarryHold(pl, held);

            // "G" asks the host to put the carried pet down, from 0.3 s after the pickup.
            if (on && !MenuOpen && !NamingOpen && Time.unscaledTime > carryStartedAt + 0.3f
                && Keys.Pressed("g") && !pl.isTypingChat && !pl.inTerminalMenu)
            {
                SendRequest(Req.PutDown, 0, held.Id);
            }

            // With no transition, twoHanded is set again every frame while carrying, in case other
            // game code cleared it.
            if (on == carryWeightOn)
            {
                // Keep both hands taken while carrying.
                if (on && !pl.twoHanded) pl.twoHanded = true;
                return;
            }
            carryWeightOn = on;
            if (on) carryStartedAt = Time.unscaledTime;

            // carryWeight never drops below 1. For example, 1.1 becomes 1.35 on pickup and returns
            // to 1.1 on release.
            pl.carryWeight = Mathf.Max(1f, pl.carryWeight + (on ? CarryWeight : -CarryWeight));
            if (on) { pl.twoHanded = true; return; }

            // On release, two-handedness goes back to whatever the held item needs instead of
            // simply false.
            pl.twoHanded = pl.currentlyHeldObjectServer != null
                           && pl.currentlyHeldObjectServer.itemProperties != null
                           && pl.currentlyHeldObjectServer.itemProperties.twoHanded;
        }

        // ---- pickup ---------------------------------------------------------

        bool CanPickUpPet()
        {
            var pl = LocalPlayer;
            if (pl == null || pl.isPlayerDead) return false;
            // A two-handed state or item blocks pickup, because a carried pet takes both hands.
            if (pl.twoHanded || (pl.currentlyHeldObjectServer != null
                && pl.currentlyHeldObjectServer.itemProperties != null && pl.currentlyHeldObjectServer.itemProperties.twoHanded))
            {
                ShowTip(Tip.HandsFull, 0);
                return false;
            }
            // A pickup also needs an empty slot selected; the slot switch may change the player's
            // current slot as a side effect.
            if (!SwitchToFreeSlot(pl))
            {
                ShowTip(Tip.HandsFull, 0);
                return false;
            }
            return true;
        }

        // Scrolls to the nearest empty inventory slot, in whichever direction
        // is shorter, using the game's own slot switch.
        static bool SwitchToFreeSlot(PlayerControllerB pl)
        {
            var slots = pl.ItemSlots;
            // Without slots, pickup is allowed only when nothing is held.
            if (slots == null || slots.Length == 0) return pl.currentlyHeldObjectServer == null;
            int n = slots.Length;
            int cur = pl.currentItemSlot;
            if (cur >= 0 && cur < n && slots[cur] == null) return true;

            int target = -1;
            // Finds the first empty slot going forward from the current one, wrapping round; the
            // direction to reach it is chosen afterwards.
            for (int i = 1; i < n; i++)
            {
                int s = (cur + i) % n;
                if (slots[s] == null) { target = s; break; }
            }
            if (target < 0) return false;    // all slots full

            if (mSwitchSlot == null)
                mSwitchSlot = typeof(PlayerControllerB).GetMethod("SwitchToItemSlot",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mSwitchSlotRpc == null)
                mSwitchSlotRpc = typeof(PlayerControllerB).GetMethod("SwitchItemSlotsServerRpc",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mSwitchSlot == null || mSwitchSlotRpc == null)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Slot switch API not found; hands must be empty to pick up a pet.");
                return false;
            }

            int forward = (target - cur + n) % n;
            // Takes the shorter way. With n=4, cur=0 and slot 3 empty, forward is 3 and backward
            // is 1, so one step backward.
            bool useNext = forward <= n - forward;
            int steps = useNext ? forward : n - forward;
            // The slot-switch method is called with one or two arguments to match its parameter
            // count, passing null as the second.
            int paramCount = mSwitchSlot.GetParameters().Length;

            try
            {
                for (int i = 0; i < steps; i++)
                {
                    // Each step moves one slot from the player's current slot, matching the
                    // direction flag sent in the server RPC.
                    int slot = useNext ? (pl.currentItemSlot + 1) % n : (pl.currentItemSlot - 1 + n) % n;
                    if (paramCount >= 2) mSwitchSlot.Invoke(pl, new object[] { slot, null });
                    else mSwitchSlot.Invoke(pl, new object[] { slot });
                    mSwitchSlotRpc.Invoke(pl, new object[] { useNext });
                }
                CozyPetPlugin.Log.LogInfo("[CozyPet] Switched to free slot " + pl.currentItemSlot + " to pick up the pet.");
                // Success needs the player to have landed exactly on the target with empty hands,
                // so a partial or changed switch fails.
                return pl.currentItemSlot == target && pl.currentlyHeldObjectServer == null;
            }
            catch (System.Exception ex)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Slot switch failed: " + ex.Message);
                return false;
            }
        }

        // ---- carried pet placement ------------------------------------------

        bool ClientHold(Pet p)
        {
            // False means nothing was placed: the pet is not carried, or its carrier cannot be
            // found.
            if (p.CarriedBy == Pet.NoCarrier) return false;
            var carrier = PlayerById(p.CarriedBy);
            if (carrier == null) return false;
            PlaceInArms(p, carrier);
            return true;
        }

        // The pet is parented to the ship while the carrier is in it, otherwise
        // to this object, and posed in the carrier's arms.
        void PlaceInArms(Pet p, PlayerControllerB carrier)
        {
            var elevator = Elevator;
            var t = p.Go.transform;

            // Being in the ship is judged from the carrier's flags or their position, whichever
            // says so.
            bool inShip = elevator != null
                          && (carrier.isInElevator || carrier.isInHangarShipRoom || IsInShipRoom(carrier.transform.position));
            // Reparenting keeps the world pose (true), so there is no jump; the pose is then
            // overwritten from CarryPoses.
            if (inShip && t.parent != elevator) t.SetParent(elevator, true);
            if (!inShip && t.parent != transform) t.SetParent(transform, true);

            // The local carrier's own view, unless the pose editor has taken it over.
            bool ownView = carrier == LocalPlayer && (!PoseOpen || !poseTp);
            CarryPoses.Place(p, carrier, ownView, out var pos, out var rot);
            t.position = pos;
            t.rotation = rot;
        }

        // ---- carry start / end ----------------------------------------------

        void CarryRequest(Pet p, ulong sender)
        {
            // Only a fainted pet that nobody carries can be picked up.
            if (!p.Fainted || p.CarriedBy != Pet.NoCarrier) return;
            var pl = PlayerById(sender);
            if (pl == null || pl.isPlayerDead) return;
            // Only one pet per player.
            foreach (var other in pets.Values)
                if (other.CarriedBy == sender) return;
            // The carrier must be within 3.5 m of the pet on the host.
            if (Vector3.Distance(pl.transform.position, p.Go.transform.position) > 3.5f) return;

            p.CarriedBy = sender;
            // Clears resting and cushion state so the pet leaves its cushion when lifted.
            p.Resting = false;
            p.BedWalk = false;
            p.RestCushion = null;
            NoNav(p);
            MarkDirty(true);
            nextSend = 0f;
            CozyPetPlugin.Log.LogInfo("[CozyPet] Client " + sender + " picked up fainted pet #" + p.Id + ".");
            SendTip(sender, Tip.CarryStart, 0, p);
        }

        // Stop carrying, by request or because the carrier is gone. The pet is
        // put down a little ahead of the carrier: on its cushion in the ship if
        // there is one, otherwise on the floor.
        void PutDownCarried(Pet p, ulong sender, bool died)
        {
            if (p.CarriedBy == Pet.NoCarrier) return;
            // died skips the sender check, so CarryStep can drop the pet for a carrier who is
            // gone.
            if (!died && p.CarriedBy != sender) return;

            var carrier = PlayerById(p.CarriedBy);
            // The marker is cleared before placing, so the pet is no longer treated as carried
            // from this point.
            p.CarriedBy = Pet.NoCarrier;

            var from = p.Go.transform.position;
            bool inside = p.Inside;
            if (carrier != null)
            {
                var f = carrier.transform.forward; f.y = 0f;
                // The drop point is 0.7 m ahead of the carrier's flattened facing, using world
                // forward if that is degenerate.
                from = carrier.transform.position + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * 0.7f;
                inside = carrier.isInsideFactory;
            }

            bool inShip = IsInShipRoom(from) || (carrier != null && (carrier.isInHangarShipRoom || IsInShipRoom(carrier.transform.position)));
            // Cushions are only looked up in the ship; outside, a fainted pet always goes on the
            // floor.
            var cushion = inShip ? CushionFor(p) : null;
            if (cushion != null)
            {
                LieDown(p, cushion, walk: false);
                CozyPetPlugin.Log.LogInfo("[CozyPet] Fainted pet #" + p.Id + " was laid on its " + cushion.Kind + ".");
                if (!died) SendTip(sender, Tip.LaidOnCushion, 0, p);
            }
            else
            {
                var elevator = Elevator;
                var floor = Ground(from, from.y + 0.5f);
                // On the ship floor the pet is parented to the elevator and marked outside;
                // elsewhere PlaceAt receives the carrier's inside flag.
                if (inShip && elevator != null)
                {
                    p.Go.transform.SetParent(elevator, true);
                    p.Go.transform.position = floor;
                    p.Inside = false;
                }
                else PlaceAt(p, floor, inside);
                CozyPetPlugin.Log.LogInfo("[CozyPet] Fainted pet #" + p.Id + " was put down at " + floor.ToString("0.0") + (inShip ? " in the ship (no cushion)." : "."));
                // There is no tip when the carrier died, because nobody asked for the drop.
                if (!died) SendTip(sender, inShip ? Tip.NeedCushion : Tip.PutDownOutside, 0, p);
            }
            MarkDirty(true);
            nextSend = 0f;
        }

        // Server step for a carried pet: it follows the carrier's arms, and
        // drops when the carrier is gone.
        bool CarryStep(Pet p)
        {
            var carrier = PlayerById(p.CarriedBy);
            // A carrier who is dead, uncontrolled or missing drops the pet, and false tells the
            // caller it is no longer carried.
            if (carrier == null || carrier.isPlayerDead || !carrier.isPlayerControlled)
            {
                CozyPetPlugin.Log.LogInfo("[CozyPet] The player carrying pet #" + p.Id + " is gone; it falls down.");
                PutDownCarried(p, p.CarriedBy, died: true);
                return false;
            }
            PlaceInArms(p, carrier);
            // Inside follows the carrier, so zone checks such as NearestFoe match where the pet
            // really is.
            p.Inside = carrier.isInsideFactory;
            p.Speed = 0f;
            return true;
        }

        // ---- left behind ----------------------------------------------------

        bool LeftToDie(Pet p)
        {
            var sor = StartOfRound.Instance;
            var elevator = Elevator;
            // Only a fainted pet, during the ship phase, that is neither carried nor resting can
            // be lost.
            if (sor == null || !sor.inShipPhase || !p.Fainted || p.CarriedBy != Pet.NoCarrier || p.Resting) return false;
            // Within ShipSafeRadius (14 m) of the elevator, the pet counts as aboard.
            if (elevator != null && Vector3.Distance(p.Go.transform.position, elevator.position) <= ShipSafeRadius) return false;

            // If nobody survived, the pet is brought back instead of lost: it is placed 1.5 m
            // behind the elevator, with any item it holds dropped first.
            if (!survivorAtTakeoff && elevator != null)
            {
                if (p.Carried != null) BroadcastDrop(p, p.Carried, FloorUnder(p), inShip: false);
                p.Go.transform.SetParent(elevator, true);
                p.Go.transform.position = Ground(elevator.position + elevator.forward * -1.5f, elevator.position.y + 1f);
                p.Inside = false;
                MarkDirty(true);
                nextSend = 0f;
                CozyPetPlugin.Log.LogInfo("[CozyPet] Everybody died: fainted pet #" + p.Id + " was brought back to the ship.");
                SendTip(p.Owner, Tip.BroughtBack, 0, p);
                return false;
            }

            // The list is kept free of duplicates, since this can run again for the same pet
            // before RemoveLostPets.
            if (!lostPets.Contains(p)) lostPets.Add(p);
            return true;
        }

        void RemoveLostPets()
        {
            if (lostPets.Count == 0) return;
            foreach (var p in lostPets)
            {
                // Skips pets already gone from pets, so the removal is not repeated.
                if (p == null || !pets.ContainsKey(p.Id)) continue;
                CozyPetPlugin.Log.LogInfo("[CozyPet] Fainted pet #" + p.Id + " (" + p.DisplayName + ") was left on the moon and is gone.");
                SendTip(p.Owner, Tip.PetLost, 0, p);
                // Any item the pet holds is dropped before the pet is destroyed and removed.
                if (p.Carried != null) BroadcastDrop(p, p.Carried, FloorUnder(p), inShip: false);
                p.Destroy();
                pets.Remove(p.Id);
            }
            // Cleared after the loop, because pets cannot be removed from lostPets while iterating
            // it.
            lostPets.Clear();
            MarkDirty(true);
            nextSend = 0f;
        }

        void ComeRoundOnCushion(Pet p)
        {
            if (!p.Fainted || !p.Resting || p.RestCushion == null) return;
            // With MaxHp 50 the pet wakes at 15 HP, and with MaxHp 0 the threshold is 1.
            if (p.Hp < Mathf.Max(1, Mathf.CeilToInt(p.MaxHp * WakeAt))) return;

            p.Fainted = false;
            // A pet that comes round stays on its cushion (Stay) instead of resuming earlier
            // orders.
            p.Command = PetCommand.Stay;
            MarkDirty(true);
            nextSend = 0f;
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " came round on its cushion (HP " + p.Hp + "/" + p.MaxHp + ").");
            SendTip(p.Owner, Tip.Revived, 0, p);
        }

        // ---- monsters -------------------------------------------------------

        EnemyAI NearestFoe(Pet p, float range)
        {
            if (Time.time >= nextEnemyScan) { nextEnemyScan = Time.time + 1f; enemyCache = UnityEngine.Object.FindObjectsOfType<EnemyAI>(); }
            EnemyAI best = null;
            // Starting bestD at range means only foes strictly closer than range count. If none
            // do, the result is null.
            float bestD = range;
            Vector3 origin = p.Go.transform.position;
            foreach (var e in enemyCache)
            {
                if (e == null || e.isEnemyDead || !e.gameObject.activeInHierarchy) continue;
                // Skips an enemy whose outside flag equals the pet's inside flag, which means it
                // is in the other zone.
                if (e.isOutside == p.Inside) continue;            // same zone only
                if (IsHarmless(e)) continue;
                Vector3 ep = e.transform.position;
                // More than 4 m of height difference is ignored, so foes on other floors don't
                // count, and distance is measured flat.
                if (Mathf.Abs(ep.y - origin.y) > 4f) continue;
                float d = FlatDistance(ep, origin);
                if (d < bestD) { bestD = d; best = e; }
            }
            return best;
        }

        static bool IsHarmless(EnemyAI e)
        {
            // Matches by lower-cased substring against HarmlessEnemies, and a missing enemy name
            // becomes "".
            var name = e.enemyType != null && e.enemyType.enemyName != null ? e.enemyType.enemyName.ToLowerInvariant() : "";
            foreach (var kw in HarmlessEnemies) if (name.Contains(kw)) return true;

            var type = e.GetType().FullName != null ? e.GetType().FullName.ToLowerInvariant() : "";
            // A few fixed substrings, in the enemy name or the runtime type name, also mark an
            // enemy harmless.
            if (name.Contains("lethalbot") || name.Contains("intern")
                || type.Contains("lethalbot") || type.Contains("lethalintern")) return true;
            return false;
        }

        static string FoeName(EnemyAI e) =>
            e != null && e.enemyType != null ? e.enemyType.enemyName : "monster";
    }
}
