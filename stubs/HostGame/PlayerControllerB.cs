// Stand-in for the host game's player controller (the host game is not available here).
using UnityEngine;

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

        private void Update() { }

        private void ScrollMouse_performed(float scroll) { currentItemSlot = (currentItemSlot + (scroll > 0f ? ItemSlots.Length - 1 : 1)) % ItemSlots.Length; }

        private void ActivateItem_performed() { currentlyHeldObjectServer?.ItemActivate(true, true); }

        private void ActivateItem_canceled() { currentlyHeldObjectServer?.ItemActivate(false, false); }

        public void PerformEmote(int emoteID) { performingEmote = true; }
    }
}
