// Stand-in for the host game's player controller (the host game is not available here): the
// interact key (E) grabs the nearest loose item within reach (or else uses the nearest interactable
// trigger), the left mouse button uses the held one, the wheel switches item slots, 1 and 2 emote.
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerDead, isPlayerControlled = true, isTypingChat, inTerminalMenu;
        public bool isInsideFactory, isInElevator, isInHangarShipRoom;
        public bool twoHanded;
        public float carryWeight = 1f;
        public int currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Animator playerBodyAnimator;
        public Transform localItemHolder, serverItemHolder;
        public QuickMenuManager quickMenuManager;
        public bool performingEmote;

        public float grabDistance = 3f;

        private void Update()
        {
            // Only this machine's own player takes its input; the others move as the network says.
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != this) return;
            if (Keyboard.current.eKey.wasPressedThisFrame) BeginGrabObject();
            if (Mouse.current.leftButton.wasPressedThisFrame) ActivateItem_performed();
            float scroll = Mouse.current.scroll.ReadValue().y;
            if (scroll != 0f) ScrollMouse_performed(scroll);
            if (Keyboard.current.digit1Key.wasPressedThisFrame) PerformEmote(1);
            if (Keyboard.current.digit2Key.wasPressedThisFrame) PerformEmote(2);
        }

        private void BeginGrabObject()
        {
            var nearest = Nearest<GrabbableObject>(item => item.grabbable && !item.isHeld);
            if (nearest == null) { Interact(); return; }
            if (ItemSlots[currentItemSlot] != null) return;
            ItemSlots[currentItemSlot] = currentlyHeldObjectServer = nearest;
            nearest.playerHeldBy = this;
            nearest.isHeld = true;
            nearest.parentObject = localItemHolder != null ? localItemHolder : transform;
        }

        /// <summary>With no item in reach, the interact key uses the nearest interactable trigger.</summary>
        private void Interact() { Nearest<InteractTrigger>(trigger => trigger.interactable)?.onInteract.Invoke(this); }

        private T Nearest<T>(System.Func<T, bool> usable) where T : Component
        {
            T nearest = null;
            float best = grabDistance;
            foreach (var c in Object.FindObjectsOfType<T>())
            {
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (usable(c) && d <= best) { best = d; nearest = c; }
            }
            return nearest;
        }

        public void DespawnHeldObject()
        {
            if (currentlyHeldObjectServer == null) return;
            ItemSlots[currentItemSlot] = null;
            Object.Destroy(currentlyHeldObjectServer.gameObject);
            currentlyHeldObjectServer = null;
        }

        /// <summary>Selects the slot; its item (or none) is the held one.</summary>
        public void SwitchToItemSlot(int slot)
        {
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
        }

        /// <summary>The other machines' copies of a player hold no items here, so the server has no switch to pass on.</summary>
        public void SwitchItemSlotsServerRpc(bool forward) { }

        private void ScrollMouse_performed(float scroll) { currentItemSlot = (currentItemSlot + (scroll > 0f ? ItemSlots.Length - 1 : 1)) % ItemSlots.Length; }

        private void ActivateItem_performed() { currentlyHeldObjectServer?.ItemActivate(true, true); }

        private void ActivateItem_canceled() { currentlyHeldObjectServer?.ItemActivate(false, false); }

        public void PerformEmote(int emoteID) { performingEmote = true; }
    }
}
