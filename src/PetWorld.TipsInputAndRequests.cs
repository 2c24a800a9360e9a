/*
 * Turns the local player's key presses into pet requests and applies incoming requests to the
 * shared pets dictionary, reporting the outcome as bilingual toast tips. HandleInput drives the
 * command menu and the optional test keys and sends Req values through SendRequest. HandleRequest
 * takes a request together with the sender's client id, changes the matching pets, flags saved
 * state through MarkDirty and answers the sender through SendTip. ShowTip turns a Tip, its byte
 * argument and a pet name into a ToastItem for PushToast. LookPoint and CurrentCommand are small
 * helpers that read the player's aim and the command their pet is on.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using LethalLib.Modules;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Builds one toast for a Tip. The meaning of arg depends on the tip: a level for Level and
        /// the level-up tips, a clip id for Preview, and a species for NoPetToRest. species keeps
        /// its default of 255 when the caller has no pet, and name may be empty. Each case passes a
        /// Korean and an English string to CozyPetPlugin.T and returns straight after PushToast; a
        /// Tip with no case shows nothing.
        /// </summary>
        private void ShowTip(Tip tip, byte arg, byte species = 255, string name = "")
        {
            // An empty name is filled from the species' default name, but a species of 255 leaves
            // it empty. The level-up cases below therefore repeat this check using the tip itself.
            if (string.IsNullOrEmpty(name))
                name = species == 255 ? "" : DefaultName(species);
            // Any species other than Cat, including 255, gets the dog face icon for the face-kind
            // toasts below.
            string face = species == (byte)PetSpecies.Cat ? "face_cat" : "face_dog";
            switch (tip)
            {
                case Tip.SpawnedDog:
                    // Spawn, level-up, day-bonus and warning toasts set High, while routine
                    // confirmations leave it unset.
                    PushToast(new ToastItem { Key = "spawned_dog", Text = CozyPetPlugin.T("강아지가 왔어요!", "A dog joined you!"), Kind = "info", High = true });
                    return;
                case Tip.SpawnedCat:
                    PushToast(new ToastItem { Key = "spawned_cat", Text = CozyPetPlugin.T("고양이가 왔어요!", "A cat joined you!"), Kind = "info", High = true });
                    return;
                case Tip.Full:
                    PushToast(new ToastItem { Key = "full", Text = CozyPetPlugin.T("함선에 펫 자리가 가득 찼어요.", "The ship has no room for more pets."), Kind = "info" });
                    return;
                case Tip.Follow:
                    PushToast(new ToastItem { Key = "follow", Text = CozyPetPlugin.T("날 따라와!", "Follow me!"), Kind = "info" });
                    return;
                case Tip.Stay:
                    PushToast(new ToastItem { Key = "stay", Text = CozyPetPlugin.T("멈춰서 기다려!", "Stay!"), Kind = "info" });
                    return;
                case Tip.Fetch:
                    PushToast(new ToastItem { Key = "fetch", Text = CozyPetPlugin.T("나에게 주워와!", "Fetch!"), Kind = "info" });
                    return;
                case Tip.Collect:
                    PushToast(new ToastItem { Key = "collect", Text = CozyPetPlugin.T("이곳에 모아!", "Collect here!"), Kind = "info" });
                    return;
                case Tip.NoItems:
                    PushToast(new ToastItem { Key = "no_items", Text = CozyPetPlugin.T("근처에 물어올 폐품이 없어요.", "Nothing nearby to fetch."), Kind = "info" });
                    return;
                case Tip.Delivered:
                    PushToast(new ToastItem { Key = "delivered", Text = CozyPetPlugin.T("폐품을 받았어요!", "You took the item!"), Kind = "info" });
                    return;
                case Tip.Collected:
                    PushToast(new ToastItem { Key = "collected", Text = CozyPetPlugin.T("폐품을 모아뒀어요.", "Item collected."), Kind = "info" });
                    return;
                case Tip.AllCollected:
                    PushToast(new ToastItem { Key = "all_collected", Text = CozyPetPlugin.T("근처 폐품을 다 모았어요! 주인 곁으로 돌아갈게요.", "All nearby scrap collected! Coming back to you."), Kind = "info" });
                    return;
                case Tip.Removed:
                    PushToast(new ToastItem { Key = "removed", Text = CozyPetPlugin.T("펫을 정리했어요.", "Your pets were removed."), Kind = "info" });
                    return;
                case Tip.Preview:
                    // arg is a clip id. PetAssets.Name turns it back into a clip name, which forms
                    // the key, and PetAssets.Display gives the text shown to the player.
                    PushToast(new ToastItem { Key = "anim_" + PetAssets.Name(arg), Text = CozyPetPlugin.T("애니메이션: ", "Animation: ") + PetAssets.Display(PetAssets.Name(arg)), Kind = "info" });
                    return;
                case Tip.NoPet:
                    PushToast(new ToastItem { Key = "no_pet", Text = CozyPetPlugin.T("내 펫이 없어요.", "You have no pet."), Kind = "info" });
                    return;
                case Tip.NotYours:
                    // This toast and several others have no Key, so they go to PushToast with only
                    // their text and kind.
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("이름은 주인만 지을 수 있어요.", "Only the owner can name a pet."), Kind = "info", Dynamic = true });
                    return;
                case Tip.DayBonus:
                    PushToast(new ToastItem { Key = "day_bonus", Text = CozyPetPlugin.T("오늘도 무사히! 경험치 +40", "Survived the day! +40 EXP"), Kind = "info", High = true });
                    return;
                case Tip.Loaded:
                    PushToast(new ToastItem { Key = "loaded", Text = CozyPetPlugin.T("펫들이 함선에서 기다리고 있었어요!", "Your pets were waiting on the ship!"), Kind = "info", High = true });
                    return;
                case Tip.Level:
                    // Maps the level to what the pet may carry. Levels up to 2 give light
                    // one-handed items, 3 and 4 give all one-handed items, 5 to 9 add two-handed
                    // items, and 10 or more adds speed and most-valuable-first. For example, arg 3
                    // falls through the first test and gives "all one-handed items".
                    string range = arg <= 2 ? CozyPetPlugin.T("가벼운 한손템", "light one-handed items")
                        : arg <= 4 ? CozyPetPlugin.T("한손템 전부", "all one-handed items")
                        : arg < 10 ? CozyPetPlugin.T("양손템까지", "two-handed items too")
                        : CozyPetPlugin.T("양손템까지 · 빠르게 · 비싼 것부터", "everything, faster, most valuable first");
                    // The key includes the level, so "level_3" and "level_4" are separate keys.
                    PushToast(new ToastItem { Key = "level_" + arg, Text = CozyPetPlugin.T("펫 레벨 ", "Pet level ") + arg + "  (" + range + ")", Kind = "info" });
                    return;
                case Tip.LevelUpDog:
                case Tip.LevelUpCat:
                    // The species parameter may be missing here, so the default name comes from
                    // whether the tip is the cat or the dog variant.
                    if (name.Length == 0)
                        name = DefaultName(tip == Tip.LevelUpCat ? (byte)PetSpecies.Cat : (byte)PetSpecies.Dog);
                    // The level is turned into a string once so both languages can use it. In
                    // Korean it also goes through BitmapText.Josa with the two particle forms, the
                    // same way the name does.
                    string n = arg.ToString();
                    PushToast(new ToastItem { Key = (tip == Tip.LevelUpCat ? "levelup_cat_" : "levelup_dog_") + arg, Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " Lv." + BitmapText.Josa(n, "이", "가") + " 됐어요!", name + " reached Lv." + n + "!"), Kind = tip == Tip.LevelUpCat ? "face_cat" : "face_dog", Dynamic = true, High = true });
                    return;
                case Tip.Petted:
                    // With a name the toast names the pet and shows a heart. Without one it falls
                    // back to a generic "Pat pat" info toast under the same key.
                    if (name.Length != 0)
                    {
                        PushToast(new ToastItem { Key = "petted", Text = CozyPetPlugin.T(BitmapText.Josa(name, "을", "를") + " 쓰다듬어 줬어요", "You petted " + name + "!"), Kind = "heart", Dynamic = true });
                        return;
                    }
                    PushToast(new ToastItem { Key = "petted", Text = CozyPetPlugin.T("쓰다듬어 줬어요 ♥", "Pat pat ♥"), Kind = "info" });
                    return;
                case Tip.Fed:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 맛있게 먹었어요!", name + " loved the food!"), Kind = face, Dynamic = true });
                    return;
                case Tip.WrongFood:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "은", "는") + " 이 밥이 싫대요… (친밀도 -5)", name + " hates this food… (affection -5)"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.PetFull:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "은", "는") + " 지금 배불러요", name + " is full right now"), Kind = face, Dynamic = true });
                    return;
                case Tip.CushionHint:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("구버전 쿠션이에요. 터미널에서 새 쿠션 가구를 사 주세요", "Old cushion item. Buy the new cushion furniture in the terminal"), Kind = "info", Dynamic = true });
                    return;
                case Tip.Claimed:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("오늘은 " + BitmapText.Josa(name, "이", "가") + " 나랑 같이 가요!", name + " is coming with you today!"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.NewOwner:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("주인이 쓰러져서 " + BitmapText.Josa(name, "이", "가") + " 이제 나를 따라요", "Its owner fell, so " + name + " follows you now"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.CatIgnored:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "은", "는") + " 못 들은 척해요… (친밀도를 올려 주세요)", name + " pretends not to hear… (raise affection)"), Kind = face, Dynamic = true });
                    return;
                case Tip.Hungry:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 배고파해요! 사료를 주세요", name + " is hungry! Give it some food"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.Starving:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 너무 배고파서 일을 못 해요", name + " is too hungry to work"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.HitPet:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 아파해요… (친밀도 -15)", name + " is hurt… (affection -15)"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.Fainted:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 기절했어요! 안아서([E]) 함선 쿠션으로 데려가 주세요", name + " fainted! Pick it up [E] and carry it to its cushion"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.Revived:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 정신을 차렸어요!", name + " is back on its feet!"), Kind = face, Dynamic = true });
                    return;
                case Tip.GoneToSleep:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 쿠션에서 쉬고 있어요. 내일 [E]로 데려가요", name + " is resting on its cushion. Press [E] tomorrow to take it"), Kind = face, Dynamic = true });
                    return;
                case Tip.NoPetToRest:
                    // arg holds the species here, not a level, and picks between the cat and the
                    // dog wording.
                    PushToast(new ToastItem { Text = arg == (byte)PetSpecies.Cat ? CozyPetPlugin.T("함선 안에 쉬게 할 내 고양이가 없어요", "None of your cats is in the ship") : CozyPetPlugin.T("함선 안에 쉬게 할 내 강아지가 없어요", "None of your dogs is in the ship"), Kind = "info", Dynamic = true });
                    return;
                case Tip.PutToRest:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 쿠션에서 쉬어요. 쉬는 동안 체력이 차요", name + " rests on the cushion and heals"), Kind = face, Dynamic = true });
                    return;
                case Tip.NeedCushion:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "이", "가") + " 다쳤어요. 쿠션이 있어야 쉬면서 회복해요", name + " is hurt. It needs a cushion to rest and heal"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.CarryStart:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "을", "를") + " 안았어요. 쿠션에 눕히기 [E] · 바닥에 내려놓기 [G]", "Picked up " + name + ". Lay on cushion [E] · put down [G]"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.LaidOnCushion:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "을", "를") + " 쿠션에 눕혔어요. 쉬면 깨어날 거예요", name + " is on its cushion and will come round"), Kind = face, Dynamic = true });
                    return;
                case Tip.PutDownOutside:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("함선에 두고 오지 않으면 " + BitmapText.Josa(name, "을", "를") + " 잃어요!", "Leave " + name + " outside the ship and it is lost!"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.PetLost:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T(BitmapText.Josa(name, "을", "를") + " 데려오지 못했어요… 영영 떠났어요", name + " was left behind… it is gone"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.BroughtBack:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("모두 쓰러져서 " + BitmapText.Josa(name, "이", "가") + " 기절한 채로 함선에 실려 왔어요", "Everyone fell, so " + name + " was brought back to the ship, still fainted"), Kind = face, Dynamic = true, High = true });
                    return;
                case Tip.HandsFull:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("손에 든 물건을 먼저 내려놓아 주세요", "Put down what you are holding first"), Kind = "info", Dynamic = true });
                    return;
                case Tip.TestStarted:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("자동 테스트를 시작했어요 (결과는 로그에)", "Self test started (results in the log)"), Kind = "info", Dynamic = true });
                    return;
                case Tip.LookAtPet:
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("펫을 바라보고 눌러 주세요", "Look at your pet and click"), Kind = "info", Dynamic = true });
                    return;
                case Tip.Renamed:
                    // Here Josa gets whole sentence endings rather than single particles, so the
                    // ending that follows the name can change with the name.
                    PushToast(new ToastItem { Text = CozyPetPlugin.T("이제 이름은 " + BitmapText.Josa(name, "이에요!", "예요!"), "Now called " + name + "!"), Kind = face, Dynamic = true, High = true });
                    return;
            }
        }

        /// <summary>
        /// Runs once per input poll on the local client. The naming dialog takes over all input
        /// while it is open. The pose editor runs next and blocks everything after it while open.
        /// Only then do the command menu and the test keys run.
        /// </summary>
        private void HandleInput()
        {
            PlayerControllerB local = LocalPlayer;
            if (NamingOpen)
            {
                NamingInput(local);
                return;
            }
            PoseEditorInput(local);
            if (PoseOpen)
                return;

            // Chat, the terminal, death and the quick menu all block pet input. A command menu
            // that is already open is closed rather than left on screen behind them.
            if (local == null || local.isTypingChat || local.inTerminalMenu || local.isPlayerDead
                || (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen))
            {
                if (MenuOpen)
                    CloseMenu();
                return;
            }

            // The key is read once and used twice. It opens the menu, and while the menu is open
            // it confirms or dismisses it. Because of the if/else, the press that opens the menu
            // cannot also pick a row in the same poll.
            bool commandPressed = Keys.Pressed(CozyPetPlugin.CommandKey.Value);
            if (!MenuOpen && commandPressed)
            {
                MenuOpen = true;
                menuUntil = Time.unscaledTime + 8f;
                // The menu opens for 8 seconds. Both the highlight and menuStart begin on the row
                // of the player's current pet command, clamped to 0–3, and menuStart is kept so a
                // second press can tell whether the highlight moved.
                menuStart = menuHighlight = Mathf.Clamp(CurrentCommand(local), 0, 3);
            }
            else if (MenuOpen)
            {
                int choice = -1;
                // The first of the MenuRows configured row keys pressed this poll picks that row
                // directly.
                for (int i = 0; i < MenuRows; i++)
                {
                    if (Keys.Pressed(CozyPetPlugin.MenuKeys[i].Value))
                    {
                        choice = i;
                        break;
                    }
                }

                float scroll = Keys.Scroll();
                if (scroll > 0.01f)
                {
                    // Scrolling up moves the highlight back one row and wraps. Adding MenuRows
                    // first keeps the value from going negative, so from row 0 it lands on row
                    // MenuRows - 1. Each scroll also resets the 8-second timeout.
                    menuHighlight = (menuHighlight + MenuRows - 1) % MenuRows;
                    menuUntil = Time.unscaledTime + 8f;
                }
                else if (scroll < -0.01f)
                {
                    menuHighlight = (menuHighlight + 1) % MenuRows;
                    menuUntil = Time.unscaledTime + 8f;
                }

                // A left click picks the highlighted row, but only when no row key was pressed.
                if (choice < 0 && Keys.LeftClick())
                    choice = menuHighlight;

                // Pressing the command key again picks the highlighted row if scrolling has moved
                // it away from the row the menu opened on. Otherwise the press just closes the
                // menu.
                if (choice < 0 && commandPressed)
                {
                    if (menuHighlight != menuStart)
                        choice = menuHighlight;
                    else
                        CloseMenu();
                }

                // Row 4 does not send a command. It swaps the menu for the naming dialog and
                // returns, so neither SendRequest nor the test keys run this poll.
                if (choice == 4)
                {
                    CloseMenu();
                    OpenNaming(local);
                    return;
                }

                if (choice >= 0)
                {
                    // The row index goes out as the Command argument, and HandleRequest clamps it
                    // to the 0–3 range of PetCommand values.
                    SendRequest(Req.Command, (byte)choice, 0, null);
                    CloseMenu();
                }
                else if (MenuOpen && Time.unscaledTime > menuUntil)
                {
                    CloseMenu();
                }
            }

            // The spawn, remove, preview and level keys work only while the TestKeys option is on.
            // Each one sends a request with zero arguments and no position.
            if (!CozyPetPlugin.TestKeys.Value)
                return;

            if (Keys.Pressed(CozyPetPlugin.SpawnDogKey.Value))
                SendRequest(Req.SpawnDog, 0, 0, null);
            if (Keys.Pressed(CozyPetPlugin.SpawnCatKey.Value))
                SendRequest(Req.SpawnCat, 0, 0, null);
            if (Keys.Pressed(CozyPetPlugin.RemoveKey.Value))
                SendRequest(Req.RemoveMine, 0, 0, null);
            if (Keys.Pressed(CozyPetPlugin.PreviewKey.Value))
                SendRequest(Req.Preview, 0, 0, null);
            if (Keys.Pressed(CozyPetPlugin.LevelKey.Value))
                SendRequest(Req.Level, 0, 0, null);
        }

        /// <summary>
        /// Every path that closes the menu goes through here, so MenuClosedAt is always set to the
        /// unscaled time of the latest close.
        /// </summary>
        private void CloseMenu()
        {
            MenuOpen = false;
            MenuClosedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Returns the command of the first pet in pets that the local client controls, in
        /// dictionary order. It returns 0 when there is none. HandleInput clamps the result to 0–3
        /// for the menu's starting row.
        /// </summary>
        private int CurrentCommand(PlayerControllerB local)
        {
            foreach (Pet pet in pets.Values)
            {
                if (pet.Controls(local.actualClientId))
                    return (int)pet.Command;
            }
            return 0;
        }

        /// <summary>
        /// Finds the world point the player is aiming at. The ray starts at the gameplay camera, or
        /// at the player's own transform if there is no camera.
        /// </summary>
        private static Vector3 LookPoint(PlayerControllerB local)
        {
            Transform view = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            // The ray uses the game's collider and room mask, or every layer (-1) before
            // StartOfRound exists. Trigger colliders are ignored so the ray stops on solid
            // surfaces.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            RaycastHit hit;
            if (Physics.Raycast(view.position, view.forward, out hit, 25f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            // If nothing solid lies within 25 units, the result is the Ground point two units in
            // front of the player's feet.
            return Ground(local.transform.position + local.transform.forward * 2f, float.NaN);
        }

        /// <summary>
        /// Applies one request from the client sender. arg, pos, yaw and petId are read only by the
        /// kinds that use them. Branches that change pets mostly end by zeroing nextSend. Per-pet
        /// kinds quietly ignore a petId that is not in pets, except Release, which answers NoPet.
        /// </summary>
        private void HandleRequest(ulong sender, Req kind, byte arg, Vector3 pos, float yaw, int petId = 0)
        {
            CozyPetPlugin.Log.LogInfo("[CozyPet] Request " + kind + " (" + arg + ") from client " + sender);
            switch (kind)
            {
                case Req.SpawnDog:
                case Req.SpawnCat:
                {
                    // The cap is at least 1, so a MaxPets setting of 0 or below still allows a
                    // single pet. The cap counts every pet, not only the sender's.
                    if (pets.Count >= Mathf.Max(1, CozyPetPlugin.MaxPets.Value))
                    {
                        SendTip(sender, Tip.Full, 0, null);
                        return;
                    }
                    PetSpecies species = kind == Req.SpawnDog ? PetSpecies.Dog : PetSpecies.Cat;
                    NavMeshHit navHit;
                    // The requested spot is snapped to the nearest NavMesh point within 2 units on
                    // any area. If there is none, Ground is used instead.
                    if (NavMesh.SamplePosition(pos, out navHit, 2f, -1))
                        pos = navHit.position;
                    else
                        pos = Ground(pos, float.NaN);

                    // nextId++ gives each pet a fresh id, which is also its key in pets. The
                    // sender becomes the owner.
                    Pet pet = Pet.Create(nextId++, species, sender, pos, yaw, transform, true);
                    PlayerControllerB owner = PlayerById(sender);
                    // The new pet starts out inside when its owner is in the facility. OwnerKey
                    // ties it to KeyOf(owner), the key also used for affection and the daily
                    // counters.
                    pet.Inside = owner != null && owner.isInsideFactory;
                    pet.OwnerKey = KeyOf(owner);
                    // A new pet starts at level 1 with 0 XP and full health.
                    pet.ApplyLevel(1);
                    pet.Xp = 0;
                    pet.Hp = pet.MaxHp;
                    MarkDirty(true);
                    pets[pet.Id] = pet;
                    // arg 1 asks for a greeting. The pet is held in the Happy clip for 2.5 seconds
                    // with a heart bubble for the same time.
                    if (arg == 1)
                    {
                        pet.ForcedClip = "Happy";
                        pet.ForcedUntil = Time.time + 2.5f;
                        pet.Anim = 255;
                        pet.SetAnim("Happy");
                        SetBubble(pet, PetBubble.Heart, 2.5f);
                    }
                    SendTip(sender, species == PetSpecies.Dog ? Tip.SpawnedDog : Tip.SpawnedCat, 0, pet);
                    nextSend = 0f;
                    return;
                }
                case Req.Command:
                {
                    // Out-of-range command bytes are clamped to 0–3 before the cast. For example,
                    // 7 becomes 3.
                    PetCommand command = (PetCommand)Mathf.Clamp(arg, 0, 3);
                    bool anyPet = false;
                    int obeyed = 0;
                    PlayerControllerB player = PlayerById(sender);
                    foreach (Pet pet in pets.Values)
                    {
                        // Resting and fainted pets are skipped as if the sender had no control
                        // over them. If every controlled pet is resting or fainted, the reply is
                        // NoPet.
                        if (!pet.Controls(sender) || pet.Resting || pet.Fainted)
                            continue;
                        anyPet = true;
                        // Each controlled cat rolls on its own to ignore the command. The chance
                        // comes from CatIgnoreChance applied to the sender's affection with that
                        // cat. An ignoring cat keeps its old command, swishes its tail, shows an
                        // angry bubble and sends its own CatIgnored tip.
                        if (pet.Species == PetSpecies.Cat && rng.NextDouble() < CatIgnoreChance(pet.AffectionOf(KeyOf(player))))
                        {
                            pet.ForcedClip = "TailSwish";
                            pet.ForcedUntil = Time.time + 2.5f;
                            pet.Anim = 255;
                            pet.SetAnim("TailSwish");
                            SetBubble(pet, PetBubble.Angry, 2f);
                            SendTip(sender, Tip.CatIgnored, 0, pet);
                            CozyPetPlugin.Log.LogInfo("[CozyPet] Cat #" + pet.Id + " ignored the command (affection " + pet.AffectionOf(KeyOf(player)) + ").");
                        }
                        else
                        {
                            obeyed++;
                            // An obeying pet drops all per-task state: timers, target, action,
                            // search and no-item tip times, and the collected count. The new
                            // command then starts from scratch.
                            pet.Command = command;
                            pet.StayTimer = 0f;
                            pet.HoldUntil = 0f;
                            pet.ForcedUntil = 0f;
                            pet.Target = null;
                            pet.Action = 0;
                            pet.NextSearch = 0f;
                            pet.NoItemTipAt = 0f;
                            pet.CollectedCount = 0;
                            // Only Collect keeps a point, and it is the pos sent with the request.
                            // Other commands clear HasPoint.
                            pet.HasPoint = command == PetCommand.Collect;
                            if (pet.HasPoint)
                                pet.Point = pos;
                            // Switching to Follow or Stay makes a pet holding scrap drop it on the
                            // floor below itself, noting whether that spot is in the ship room.
                            if ((command == PetCommand.Follow || command == PetCommand.Stay) && pet.Carried != null)
                                BroadcastDrop(pet, pet.Carried, FloorUnder(pet), IsInShipRoom(pet.Go.transform.position));
                            pet.RefreshScan(true);
                        }
                    }
                    if (!anyPet)
                    {
                        SendTip(sender, Tip.NoPet, 0, null);
                        return;
                    }
                    // When every controlled pet was a cat that ignored the order, the cats' own
                    // tips are the only reply.
                    if (obeyed == 0)
                    {
                        nextSend = 0f;
                        return;
                    }
                    // One reply is sent for the whole command, whatever the number of pets that
                    // obeyed. Any command not listed, which after clamping is Follow, answers
                    // Follow.
                    Tip reply;
                    switch (command)
                    {
                        case PetCommand.Collect:
                            reply = Tip.Collect;
                            break;
                        case PetCommand.Fetch:
                            reply = Tip.Fetch;
                            break;
                        case PetCommand.Stay:
                            reply = Tip.Stay;
                            break;
                        default:
                            reply = Tip.Follow;
                            break;
                    }
                    SendTip(sender, reply, 0, null);
                    nextSend = 0f;
                    return;
                }
                // Removes the single pet petId. A missing id answers NoPet.
                case Req.Release:
                {
                    Pet pet;
                    if (!pets.TryGetValue(petId, out pet))
                    {
                        SendTip(sender, Tip.NoPet, 0, null);
                        nextSend = 0f;
                        return;
                    }
                    // Scrap the pet is holding is dropped first so it stays in the world after the
                    // pet is destroyed.
                    if (pet.Carried != null)
                        BroadcastDrop(pet, pet.Carried, FloorUnder(pet), IsInShipRoom(pet.Go.transform.position));
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + pet.Id + " (" + pet.DisplayName + ") was released by client " + sender + " from the terminal.");
                    pet.Destroy();
                    pets.Remove(petId);
                    MarkDirty(true);
                    SendTip(sender, Tip.Removed, 0, null);
                    nextSend = 0f;
                    return;
                }
                case Req.RemoveMine:
                {
                    // The ids are gathered first and removed in a second loop, because removing
                    // entries from a Dictionary while enumerating its Values throws. Only pets
                    // whose Owner is the sender are removed, not pets the sender merely controls.
                    List<int> mine = new List<int>();
                    foreach (Pet pet in pets.Values)
                    {
                        if (pet.Owner == sender)
                            mine.Add(pet.Id);
                    }
                    foreach (int id in mine)
                    {
                        Pet pet = pets[id];
                        if (pet.Carried != null)
                            BroadcastDrop(pet, pet.Carried, FloorUnder(pet), IsInShipRoom(pet.Go.transform.position));
                        pet.Destroy();
                        pets.Remove(id);
                    }
                    // State is marked dirty only when something was removed. The reply is NoPet
                    // when the sender owns no pets.
                    if (mine.Count > 0)
                        MarkDirty(true);
                    SendTip(sender, mine.Count > 0 ? Tip.Removed : Tip.NoPet, 0, null);
                    nextSend = 0f;
                    return;
                }
                case Req.Level:
                {
                    // Steps each pet the sender owns up one level and wraps 10 back to 1, setting
                    // XP to that level's floor. level keeps the last pet's new level, so 0 means
                    // the sender owns none. For example, a level-10 pet becomes level 1 and the
                    // tip reads "light one-handed items".
                    int level = 0;
                    foreach (Pet pet in pets.Values)
                    {
                        if (pet.Owner != sender)
                            continue;
                        pet.ApplyLevel(pet.Level >= 10 ? 1 : pet.Level + 1);
                        pet.Xp = pet.XpFloor;
                        level = pet.Level;
                        MarkDirty(true);
                        // The target is cleared and a scan forced so the pet picks items again
                        // under the new level's limits.
                        pet.Target = null;
                        pet.RefreshScan(true);
                    }
                    if (level == 0)
                        SendTip(sender, Tip.NoPet, 0, null);
                    else
                        SendTip(sender, Tip.Level, (byte)level, null);
                    nextSend = 0f;
                    return;
                }
                case Req.Touch:
                {
                    Pet pet;
                    if (!pets.TryGetValue(petId, out pet))
                        return;
                    float readyAt;
                    // Each sender has a 2.2-second cooldown per pet. A touch during the cooldown
                    // is dropped with no reply.
                    if (pet.PetCooldown.TryGetValue(sender, out readyAt) && Time.time < readyAt)
                        return;
                    pet.PetCooldown[sender] = Time.time + 2.2f;
                    string key = KeyOf(PlayerById(sender));
                    // Affection rises by 1 only when DailyLimit allows the "touch" entry for this
                    // player key under its limit of 3.
                    if (DailyLimit(pet, "touch", key, 3))
                        pet.AddAffection(key, 1);
                    int today;
                    // petsToday is the count before this touch, so touches 1 to 5 of the day each
                    // give 5 XP and the sixth and later give none.
                    int petsToday = pet.PetsToday.TryGetValue(key, out today) ? today : 0;
                    pet.PetsToday[key] = petsToday + 1;
                    if (petsToday < 5)
                        GrantXp(pet, 5);
                    // The Petted clip plays only when the pet is idle: no action, nothing carried,
                    // and moving slower than 0.5. A busy pet still gets the heart bubble and the
                    // tip.
                    if (pet.Action == 0 && pet.Carried == null && pet.Speed < 0.5f)
                    {
                        pet.ForcedClip = "Petted";
                        pet.ForcedUntil = Time.time + 2.2f;
                        pet.Anim = 255;
                        pet.SetAnim("Petted");
                    }
                    SetBubble(pet, PetBubble.Heart, ToastTime);
                    SendTip(sender, Tip.Petted, 0, pet);
                    // Touches pass false to MarkDirty, while spawns, removals and level changes
                    // pass true.
                    MarkDirty(false);
                    nextSend = 0f;
                    return;
                }
                case Req.Claim:
                {
                    Pet pet;
                    if (pets.TryGetValue(petId, out pet))
                        ClaimPet(pet, sender);
                    return;
                }
                case Req.Rest:
                    // Rest is honoured only for the dog or cat cushion supply kinds. Any other arg
                    // is ignored.
                    if (arg == (byte)SupplyKind.DogCushion || arg == (byte)SupplyKind.CatCushion)
                        RestRequest(sender, (SupplyKind)arg, pos);
                    return;
                case Req.Revive:
                {
                    Pet pet;
                    // Revive goes through the same CarryRequest as Carry, but only for a pet that
                    // has fainted.
                    if (pets.TryGetValue(petId, out pet) && pet.Fainted)
                        CarryRequest(pet, sender);
                    return;
                }
                case Req.Carry:
                {
                    Pet pet;
                    if (pets.TryGetValue(petId, out pet))
                        CarryRequest(pet, sender);
                    return;
                }
                case Req.PutDown:
                {
                    Pet pet;
                    if (pets.TryGetValue(petId, out pet))
                        PutDownCarried(pet, sender, false);
                    return;
                }
                case Req.Feed:
                {
                    Pet pet;
                    if (pets.TryGetValue(petId, out pet))
                        HandleFeed(pet, sender, arg);
                    return;
                }
                case Req.Hit:
                {
                    Pet pet;
                    if (pets.TryGetValue(petId, out pet))
                        HandleHit(pet, sender, arg);
                    return;
                }
                case Req.Preview:
                {
                    bool anyPet = false;
                    byte clipId = 0;
                    foreach (Pet pet in pets.Values)
                    {
                        if (pet.Owner != sender)
                            continue;
                        // Each pet the sender owns moves to the next clip in its species' preview
                        // list, wrapping at the end.
                        string[] clips = pet.Species == PetSpecies.Dog ? PetAssets.DogPreview : PetAssets.CatPreview;
                        pet.PreviewIndex = (pet.PreviewIndex + 1) % clips.Length;
                        string clip = clips[pet.PreviewIndex];
                        // A pet with no Model uses 2 seconds as the clip length.
                        float duration = pet.Model != null ? pet.Model.ClipDuration(clip) : 2f;
                        pet.ForcedClip = clip;
                        // Looping clips are held for twice their length, but at least 5 seconds.
                        // Other clips are held for their length plus 0.6 seconds. For example, a
                        // 1.5-second loop gets 5 seconds and a 1.5-second one-shot gets 2.1.
                        pet.ForcedUntil = Time.time + (PetAssets.Loops(clip) ? Mathf.Max(5f, duration * 2f) : duration + 0.6f);
                        pet.Anim = 255;
                        pet.SetAnim(clip);
                        clipId = PetAssets.Id(clip);
                        anyPet = true;
                    }
                    // The tip carries the clip id of the last pet handled, and ShowTip's Preview
                    // case names that clip from it.
                    SendTip(sender, anyPet ? Tip.Preview : Tip.NoPet, clipId, null);
                    return;
                }
            }
        }
    }
}
