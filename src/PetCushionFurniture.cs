/*
 * Gives each network-spawned pet cushion its setup, upkeep and E interaction. Update waits until
 * the NetworkObject is spawned and runs SetUp once. From then on it destroys the object if the
 * object stops being spawned. For roughly the first 15 seconds it retries putting an unstored,
 * unmoved cushion that is outside the ship room back at its default spot. It also refreshes the
 * hover text four times a second from whether a pet sleeps on the cushion.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;

namespace CozyPet
{
    // Cushion furniture spawned over the network. It calls into the world by finding it again,
    // because a network spawn cannot carry a scene reference. A stale object from a closed lobby
    // removes itself.
    internal sealed class PetCushionFurniture : MonoBehaviour
    {
        public SupplyKind Kind;
        private InteractTrigger trigger;
        private float nextTip;
        private float started;
        private int fixTries;
        private NetworkObject net;
        private bool setUp;

        /// <summary>
        /// Holds every enabled cushion. OnEnable avoids duplicates, and both disable and destroy
        /// remove the entry.
        /// </summary>
        internal static readonly List<PetCushionFurniture> All = new List<PetCushionFurniture>();

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        private void OnDestroy() { All.Remove(this); }

        internal bool Live
        {
            get
            {
                // The NetworkObject is looked up on first use and kept.
                if (net == null) net = GetComponent<NetworkObject>();
                return net != null && net.IsSpawned;
            }
        }

        // A network spawn applies its own position and hierarchy flags a moment after we have set ours,
        // so this runs as soon as the object is real rather than in Awake.
        private void SetUp()
        {
            setUp = true;
            started = Time.time;

            // Hide flags are cleared on the whole hierarchy before the visual and the trigger are
            // built.
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.None;
            PetFurniture.FixUnlockableId(this);
            PetFurniture.EnsureVisual(this);
            AddTrigger();
            CozyPetPlugin.Log.LogInfo("[CozyPet] " + Kind + " furniture spawned at " + transform.position.ToString("0.0"));
        }

        /// <summary>
        /// The top sits 0.09 x 1.3, which is 0.117, above the pivot.
        /// </summary>
        internal Vector3 Top { get { return transform.position + Vector3.up * 0.09f * PetFurniture.Scale; } }
        internal bool Stored { get { return PetFurniture.IsStored(this); } }

        private void Update()
        {
            if (!setUp)
            {
                // The NetworkObject can come up a frame or two later than Awake.
                if (Live) SetUp();
                return;
            }
            if (!Live)
            {
                CozyPetPlugin.Log.LogInfo("[CozyPet] " + Kind + " furniture left over from a closed lobby: removed.");
                Destroy(gameObject);
                return;
            }

            // Retry k (0 to 7) runs once more than 1.5 + 2k seconds have passed since SetUp, so at
            // 1.5, 3.5 and so on up to 15.5 s. A stored, moved or in-room cushion ends the retries
            // by setting fixTries to 8.
            if (fixTries < 8 && Time.time - started > 1.5f + fixTries * 2f)
            {
                fixTries++;
                if (!Stored && !PetFurniture.HasBeenMoved(this)
                    && !PetWorld.InShipRoom(transform.position)) { PetFurniture.PutAtDefaultSpot(this); }
                else fixTries = 8;
            }

            // The hover text is checked at most every 0.25 s of unscaled time, and only after the
            // trigger exists.
            if (trigger == null || Time.unscaledTime < nextTip) return;
            nextTip = Time.unscaledTime + 0.25f;
            PetWorld w = PetWorld.Active;
            // The take-along prompt shows when a pet sleeps on this cushion. Otherwise the rest
            // prompt shows.
            string want = w != null && w.SleeperOn(this) != null
                ? CozyPetPlugin.T("오늘 데려가기 : [E]", "Take along today : [E]")
                : CozyPetPlugin.T("쉬게 하기 : [E]", "Let your pet rest : [E]");
            // The text is assigned only when it differs from the current one.
            if (trigger.hoverTip != want) trigger.hoverTip = want;
        }

        private void AddTrigger()
        {
            try
            {
                GameObject t = new GameObject("CushionTouch");
                t.transform.SetParent(transform, false);
                t.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                int layer = LayerMask.NameToLayer("InteractableObject");
                if (layer >= 0) t.layer = layer;
                // Tagging is only what the game's crosshair needs; never let it stop the touch itself.
                try { t.tag = "InteractTrigger"; } catch { }

                BoxCollider bc = t.AddComponent<BoxCollider>();
                bc.isTrigger = true;
                // The square footprint is 0.84 x 1.3 = 1.092 for a dog cushion and 0.72 x 1.3 =
                // 0.936 for any other kind.
                float footprint = (Kind == SupplyKind.DogCushion ? 0.84f : 0.72f) * PetFurniture.Scale;
                bc.size = new Vector3(footprint, 0.416f, footprint);

                InteractTrigger tr = t.AddComponent<InteractTrigger>();
                foreach (var f in typeof(InteractTrigger).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    // Any UnityEvent field still null on the new component is filled, so
                    // onInteract can take a listener below.
                    if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(tr) == null)
                        try { f.SetValue(tr, System.Activator.CreateInstance(f.FieldType)); } catch { }
                }
                tr.hoverTip = CozyPetPlugin.T("쉬게 하기 : [E]", "Let your pet rest : [E]");
                tr.interactable = true;
                tr.oneHandedItemAllowed = true;
                tr.twoHandedItemAllowed = true;
                tr.holdInteraction = false;
                tr.interactCooldown = false;
                // The hover icon is borrowed from the first other trigger in the scene that has
                // one. If none has one, it stays unset.
                foreach (var other in Object.FindObjectsOfType<InteractTrigger>())
                    if (other != null && other != tr && other.hoverIcon != null) { tr.hoverIcon = other.hoverIcon; break; }

                PetCushionFurniture self = this;
                tr.onInteract.AddListener((PlayerControllerB _) =>
                {
                    // Nothing happens when no PetWorld is active.
                    PetWorld.Active?.CushionPressed(self);
                });
                // The trigger is stored last, so a failure above leaves it null, and Update then
                // skips the hover-text refresh.
                trigger = tr;
            }
            catch (System.Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Cushion [E] setup failed: " + e.Message); }
        }
    }
}
