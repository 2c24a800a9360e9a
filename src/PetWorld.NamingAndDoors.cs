/*
 * Runs the pet-renaming panel and the code that moves pets through a building's doors and
 * entrances, all on the shared PetWorld component. OpenNaming fills nameEdits with the local
 * player's pets and disables game input. NamingInput and DrawNaming then read keys and edit the
 * rows, and CloseNaming sends each changed name through SendRename. The host applies a rename in
 * HandleRename, either directly or after ReceiveName decodes a client's named message.
 * OpenDoorsNear uses DoorLock members found by reflection, a door list refreshed every few seconds
 * and cached door centres to hold a pet at a closed door and open it. Entrances caches the
 * EntranceTeleport list, and EntranceFor picks the nearest usable one that has a partner.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Adds one edit row for each pet whose Owner is this client. Text and Original both start
        /// from the current name, with null read as empty, so CloseNaming can compare them. If no
        /// row is made, a tip is shown instead and the panel stays shut: NotYours when some other
        /// pet answers Controls for this client, otherwise NoPet.
        /// </summary>
        void OpenNaming(PlayerControllerB local)
        {
            if (local == null) return;
            nameEdits.Clear();
            bool others = false;
            foreach (Pet p in pets.Values)
            {
                if (p.Owner == local.actualClientId)
                {
                    nameEdits.Add(new NameEdit { PetId = p.Id, Species = p.Species, Text = p.Name ?? "", Original = p.Name ?? "" });
                }
                else if (p.Controls(local.actualClientId)) others = true;
            }
            if (nameEdits.Count == 0)
            {
                ShowTip(others ? Tip.NotYours : Tip.NoPet, 0, 255, "");
                return;
            }
            // namingFocusFrames gives DrawNaming three repaint passes to focus the first field. A
            // submitAtFrame of -1 means no save is pending. namingOpenedAt drives the 0.25 s
            // window in which Enter is ignored. A nextInputBlock of zero makes NamingInput disable
            // game input again on its first call.
            NamingOpen = true;
            namingFocusFrames = 3;
            submitAtFrame = -1;
            namingOpenedAt = Time.unscaledTime;
            nextInputBlock = 0f;
            SetGameInput(false, local);
            Keys.SetIme(true);
        }

        /// <summary>
        /// Both Text and Original go through PetNames.Clean before they are compared, so an edit
        /// that cleans to the same name sends nothing. Leaving the panel always clears the rows and
        /// any pending submit, turns game input and IME back on, and stamps MenuClosedAt.
        /// </summary>
        void CloseNaming(bool save)
        {
            if (save)
            {
                foreach (NameEdit e in nameEdits)
                {
                    string newName = PetNames.Clean(e.Text);
                    if (newName != PetNames.Clean(e.Original)) SendRename(e.PetId, newName);
                }
            }
            NamingOpen = false;
            nameEdits.Clear();
            submitAtFrame = -1;
            SetGameInput(true, LocalPlayer);
            Keys.SetIme(false);
            MenuClosedAt = Time.unscaledTime;
        }

        /// <summary>
        /// A missing or dead player, or Escape, closes the panel without saving. Enter does not
        /// save at once: it sets submitAtFrame three frames ahead, and the save runs on the first
        /// call at or after that frame. For example, Enter at frame 100 gives 103. The 0.25 s guard
        /// and the submitAtFrame &lt; 0 check mean only one submit is scheduled.
        /// </summary>
        void NamingInput(PlayerControllerB local)
        {
            if (local == null || local.isPlayerDead) { CloseNaming(false); return; }
            if (Keys.Pressed("escape")) { CloseNaming(false); return; }
            if (Keys.Pressed("enter") && Time.unscaledTime > namingOpenedAt + 0.25f && submitAtFrame < 0) submitAtFrame = Time.frameCount + 3;
            if (submitAtFrame >= 0 && Time.frameCount >= submitAtFrame) { CloseNaming(true); return; }
            // Every 0.5 s of unscaled time, game input is disabled again. The cursor is unlocked
            // on every call, so anything that turns input back on or locks the cursor while the
            // panel is open gets undone.
            if (Time.unscaledTime >= nextInputBlock)
            {
                nextInputBlock = Time.unscaledTime + 0.5f;
                SetGameInput(false, local);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Calls the parameterless Enable or Disable on two action sets found by reflection: the
        /// playerInput.actions of IngamePlayerSettings and the player's playerActions. Each
        /// FieldInfo is looked up once and kept in a static field. If any step of a chain finds
        /// nothing, the null-conditional operators skip the call quietly. Each half has its own
        /// try, so a failure is logged and does not stop the other half.
        /// </summary>
        static void SetGameInput(bool on, PlayerControllerB local)
        {
            string method = on ? "Enable" : "Disable";
            try
            {
                IngamePlayerSettings ips = IngamePlayerSettings.Instance;
                if (ips != null)
                {
                    if (playerInputField == null)
                        playerInputField = typeof(IngamePlayerSettings).GetField("playerInput", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    object playerInput = playerInputField?.GetValue(ips);
                    object actions = playerInput?.GetType().GetProperty("actions", BindingFlags.Instance | BindingFlags.Public)?.GetValue(playerInput, null);
                    actions?.GetType().GetMethod(method, Type.EmptyTypes)?.Invoke(actions, null);
                }
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Input " + method + " (settings) failed: " + e.Message); }
            try
            {
                if (local != null)
                {
                    if (playerActionsField == null)
                        playerActionsField = typeof(PlayerControllerB).GetField("playerActions", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    object actions = playerActionsField?.GetValue(local);
                    actions?.GetType().GetMethod(method, Type.EmptyTypes)?.Invoke(actions, null);
                }
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Input " + method + " (player) failed: " + e.Message); }
            // The cursor is locked again only when input is being enabled and the player is not in
            // the terminal or the quick menu, so closing the panel does not hide the cursor from
            // another menu.
            if (on && (local == null || (!local.inTerminalMenu && (local.quickMenuManager == null || !local.quickMenuManager.isMenuOpen))))
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// The host applies the rename at once, using its own client id. A client writes the pet id
        /// and then the name, with null sent as empty, and sends the message to client id 0 with
        /// reliable sequenced delivery. Nothing is sent when the network or its messaging manager
        /// is missing.
        /// </summary>
        void SendRename(int petId, string name)
        {
            if (IsHost)
            {
                HandleRename(network.LocalClientId, petId, name);
                return;
            }
            if (network == null || network.CustomMessagingManager == null) return;
            using (Unity.Netcode.FastBufferWriter w = new Unity.Netcode.FastBufferWriter(96, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(petId);
                w.WriteValueSafe(name ?? "");
                network.CustomMessagingManager.SendNamedMessage(MsgName, Unity.Netcode.NetworkManager.ServerClientId, w, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Only the host acts on the message. It reads the int and the string in the same order
        /// SendRename wrote them, and the sender id the message arrived with is the identity that
        /// HandleRename checks.
        /// </summary>
        void ReceiveName(ulong sender, Unity.Netcode.FastBufferReader r)
        {
            if (!IsHost) return;
            r.ReadValueSafe(out int petId);
            r.ReadValueSafe(out string name);
            HandleRename(sender, petId, name);
        }

        /// <summary>
        /// An unknown pet id is dropped without a reply. If the pet has an OwnerKey, the sender's
        /// player must give the same KeyOf; otherwise the sender id must equal Owner. A failed
        /// check sends the NotYours tip back. The name is cleaned again here, so the host does not
        /// rely on the client's cleaning.
        /// </summary>
        void HandleRename(ulong sender, int petId, string name)
        {
            if (!pets.TryGetValue(petId, out Pet p)) return;
            PlayerControllerB who = PlayerById(sender);
            if (!(!string.IsNullOrEmpty(p.OwnerKey) ? KeyOf(who) == p.OwnerKey : p.Owner == sender)) { SendTip(sender, Tip.NotYours, 0, null); return; }
            p.Name = PetNames.Clean(name);
            p.RefreshScan(true);
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " is now called '" + p.DisplayName + "'");
            // The Happy clip plays for 2.2 s only when the pet is idle and not being carried, so a
            // renamed pet is not pulled out of another action.
            if (p.Action == 0 && p.Carried == null)
            {
                p.ForcedClip = "Happy";
                p.ForcedUntil = Time.time + 2.2f;
                p.Anim = 255;
                p.SetAnim("Happy");
            }
            MarkDirty(true);
            SendTip(sender, Tip.Renamed, 0, p);
            nextSend = 0f;
        }

        /// <summary>
        /// Styles are rebuilt only when they are missing or Screen.height has changed. The rounded
        /// textures are made once and reused across rebuilds. Field font size is 26 × k with a
        /// floor of 13; at 720 pixels high, k is about 0.667, which gives 17.
        /// </summary>
        void BuildNamingStyles(float k)
        {
            if (fieldStyle != null && fieldStyleHeight == Screen.height) return;
            fieldStyleHeight = Screen.height;
            if (fieldBg == null)
            {
                fieldBg = PetHud.MakeRounded(48, 14f, Color.white, new Color(0.93f, 0.80f, 0.68f), 2f);
                fieldFocusBg = PetHud.MakeRounded(48, 14f, Color.white, new Color(0.95f, 0.58f, 0.27f), 3f);
                btnMain = PetHud.MakeRounded(48, 22f, new Color(0.95f, 0.58f, 0.27f), new Color(0.88f, 0.48f, 0.20f), 2f);
                btnSub = PetHud.MakeRounded(48, 22f, new Color(1.00f, 0.93f, 0.85f), new Color(0.93f, 0.80f, 0.68f), 2f);
            }
            Color text = new Color(0.26f, 0.18f, 0.13f);
            fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = Mathf.Max(13, Mathf.RoundToInt(26f * k)), alignment = TextAnchor.MiddleLeft, padding = new RectOffset(Mathf.RoundToInt(16f * k), Mathf.RoundToInt(16f * k), 0, 0), border = new RectOffset(14, 14, 14, 14), clipping = TextClipping.Clip, wordWrap = false };
            if (HudFont != null) fieldStyle.font = HudFont;
            // Every listed state uses the plain field texture, and only the two focused states get
            // the focus texture, so the field under edit stands out.
            foreach (GUIStyleState s in new[] { fieldStyle.normal, fieldStyle.hover, fieldStyle.active, fieldStyle.onNormal, fieldStyle.onHover, fieldStyle.onActive })
            {
                s.background = fieldBg;
                s.textColor = text;
            }
            fieldStyle.focused.background = fieldFocusBg;
            fieldStyle.focused.textColor = text;
            fieldStyle.onFocused.background = fieldFocusBg;
            fieldStyle.onFocused.textColor = text;
            plainText = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Overflow, wordWrap = false };
            if (HudFont != null) plainText.font = HudFont;
        }

        /// <summary>
        /// Draws text vertically centred on midY. When BitmapText can draw the string, it is scaled
        /// by px / BitmapText.Size and, if centring, offset by half the unused width. Otherwise a
        /// GUI.Label is used at 90 % of px (at least 10) in a box 2 × px tall. Left-aligned labels
        /// get a width of 2000 so long text is not cut off.
        /// </summary>
        void Txt(float x, float midY, string s, float px, Color c, bool center = false, float width = 0f)
        {
            float k = px / BitmapText.Size;
            if (BitmapText.CanDraw(s))
            {
                float w = BitmapText.Measure(s) * k;
                BitmapText.DrawMiddle(center ? x + (width - w) / 2f : x, midY, s, k, c);
                return;
            }
            plainText.fontSize = Mathf.Max(10, Mathf.RoundToInt(px * 0.9f));
            plainText.normal.textColor = c;
            plainText.alignment = center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x, midY - px, center ? width : 2000f, px * 2f), s, plainText);
        }

        /// <summary>
        /// The layout scales with k = Screen.height / 1080. Panel height adds up the fixed bands
        /// plus one row per pet: with two pets at k = 1, that is 30 + 54 + 30 + 10 + 168 + 14 + 54
        /// + 27 = 387. Enter and Escape are also read here from the GUI event, under the same
        /// guards as NamingInput, so either path schedules only one submit.
        /// </summary>
        void DrawNaming()
        {
            float k = Screen.height / 1080f;
            BuildNamingStyles(k);
            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown)
            {
                if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && Time.unscaledTime > namingOpenedAt + 0.25f && submitAtFrame < 0) submitAtFrame = Time.frameCount + 3;
                if (e.keyCode == KeyCode.Escape) { e.Use(); CloseNaming(false); return; }
            }
            Color text = new Color(0.26f, 0.18f, 0.13f);
            Color sub = new Color(0.59f, 0.47f, 0.38f);
            Color accent = new Color(0.91f, 0.50f, 0.20f);
            int count = nameEdits.Count;
            float pad = 30f * k, hdrH = 54f * k, hintH = 30f * k, rowH = 84f * k, btnH = 54f * k;
            float w = 560f * k;
            float h = pad + hdrH + hintH + 10f * k + count * rowH + 14f * k + btnH + pad * 0.9f;
            Rect panel = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            PetHud.Panel(panel);
            float y = panel.y + pad * 0.8f;
            Txt(panel.x + pad, y + hdrH / 2f, CozyPetPlugin.T("이름 지어주기", "Name your pets"), 34f * k, accent);
            y += hdrH;
            Txt(panel.x + pad, y + hintH / 2f, CozyPetPlugin.T("최대 10글자 · 비워두면 기본 이름", "Up to 10 letters · empty = default name"), 19f * k, sub);
            y += hintH + 10f * k;

            // The text cursor colour is changed only while the name fields are drawn, then
            // restored for other GUI code.
            Color prevCursor = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = text;
            for (int i = 0; i < count; i++)
            {
                NameEdit edit = nameEdits[i];
                float thumb = 62f * k;
                Texture2D face = PetHud.Face(edit.Species, "Happy");
                Rect tr = new Rect(panel.x + pad, y + (rowH - thumb) / 2f, thumb, thumb);
                PetHud.Ring(new Rect(tr.x - 3f * k, tr.y - 3f * k, thumb + 6f * k, thumb + 6f * k));
                if (face != null) GUI.DrawTexture(tr, face);
                float fx = tr.xMax + 18f * k;
                Rect fr = new Rect(fx, y + (rowH - 56f * k) / 2f, panel.xMax - pad - fx, 56f * k);
                // Each field gets the control name cozypet_name plus its index, so focus can be
                // tested and set. TextField caps input at 10 characters, and the species' default
                // name is drawn as a placeholder when the field is empty and not focused.
                GUI.SetNextControlName("cozypet_name" + i);
                edit.Text = GUI.TextField(fr, edit.Text ?? "", 10, fieldStyle);
                if (string.IsNullOrEmpty(edit.Text) && GUI.GetNameOfFocusedControl() != "cozypet_name" + i)
                    Txt(fr.x + 16f * k, fr.center.y, DefaultName((byte)edit.Species), 24f * k, new Color(0.75f, 0.66f, 0.58f));
                y += rowH;
            }
            GUI.skin.settings.cursorColor = prevCursor;
            // Focus is forced onto the first field until three Repaint events have gone by; other
            // event types do not count down.
            if (namingFocusFrames > 0)
            {
                GUI.FocusControl("cozypet_name0");
                if (e != null && e.type == EventType.Repaint) namingFocusFrames--;
            }
            y += 14f * k;

            // The buttons are right-aligned: Save sits against the right padding, with Cancel one
            // button width plus a 12 × k gap to its left. The real buttons use GUIStyle.none, so
            // only the nine-sliced textures and labels drawn beneath them show.
            float bw = 170f * k;
            Rect cancel = new Rect(panel.xMax - pad - bw * 2f - 12f * k, y, bw, btnH);
            Rect save = new Rect(panel.xMax - pad - bw, y, bw, btnH);
            PetHud.NineAt(cancel, btnSub, 22, k * 0.9f);
            PetHud.NineAt(save, btnMain, 22, k * 0.9f);
            Txt(cancel.x, cancel.center.y, CozyPetPlugin.T("취소 (Esc)", "Cancel (Esc)"), 22f * k, sub, true, cancel.width);
            Txt(save.x, save.center.y, CozyPetPlugin.T("저장 (Enter)", "Save (Enter)"), 22f * k, Color.white, true, save.width);
            if (GUI.Button(cancel, GUIContent.none, GUIStyle.none)) { CloseNaming(false); return; }
            if (GUI.Button(save, GUIContent.none, GUIStyle.none)) { CloseNaming(true); return; }
        }

        /// <summary>
        /// Runs its lookup once per process, because of the static flag, even when the lookup
        /// fails. The three method names are tried in order and the first parameterless match is
        /// kept. Without the open method or the opened field, OpenDoorsNear does nothing; isLocked
        /// is optional.
        /// </summary>
        static void DoorReflection()
        {
            if (doorReflect) return;
            doorReflect = true;
            Type t = typeof(DoorLock);
            fDoorOpened = t.GetField("isDoorOpened", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            fDoorLocked = t.GetField("isLocked", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            foreach (string name in new[] { "OpenDoorAsEnemyServerRpc", "OpenDoorAsEnemy", "OpenDoorAsEnemyClientRpc" })
            {
                mOpenAsEnemy = t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (mOpenAsEnemy != null) break;
            }
            if (mOpenAsEnemy == null || fDoorOpened == null)
                CozyPetPlugin.Log.LogWarning("[CozyPet] Door API not found (opened=" + (fDoorOpened != null) + ", open=" + (mOpenAsEnemy != null) + "); pets cannot open doors.");
        }

        /// <summary>
        /// Each door's centre is computed once and then kept in doorCenter. It uses the combined
        /// renderer bounds, or the collider bounds when there are no renderers or their diagonal is
        /// over 5 units, or else the door's own position. Even if an exception is thrown, the
        /// fallback position is still stored.
        /// </summary>
        Vector3 DoorCenter(DoorLock door)
        {
            if (doorCenter.TryGetValue(door, out Vector3 c)) return c;
            c = door.transform.position;
            try
            {
                Bounds b;
                Component[] parts = door.GetComponentsInChildren<Renderer>(true);
                if (!BoundsOf(parts, out b) || b.size.magnitude > 5f)
                {
                    parts = door.GetComponentsInChildren<Collider>(true);
                    if (!BoundsOf(parts, out b) || b.size.magnitude > 5f)
                        b = new Bounds(door.transform.position, Vector3.zero);
                }
                c = b.center;
            }
            catch { }
            doorCenter[door] = c;
            return c;
        }

        /// <summary>
        /// Particle renderers and trigger colliders are skipped. The first counted bounds become b,
        /// and later ones are merged in with Encapsulate. It returns false, with b left at default,
        /// when nothing was counted.
        /// </summary>
        static bool BoundsOf(Component[] parts, out Bounds b)
        {
            b = default;
            bool any = false;
            foreach (Component part in parts)
            {
                Bounds bb;
                if (part is Renderer r)
                {
                    if (r.GetType().Name == "ParticleSystemRenderer") continue;
                    bb = r.bounds;
                }
                else
                {
                    Collider cl = part as Collider;
                    if (cl == null || cl.isTrigger) continue;
                    bb = cl.bounds;
                }
                if (!any) { b = bb; any = true; } else b.Encapsulate(bb);
            }
            return any;
        }

        /// <summary>
        /// Gives the distance in the XZ plane from p to segment ab, ignoring height. A segment
        /// whose squared length is under 0.0001 is treated as the point a. For example, p = (1, 5,
        /// 1), a = (0, 0, 0) and b = (2, 0, 0) give t = 0.5, a closest point of (1, 0, 0) and a
        /// distance of 1.
        /// </summary>
        static float SegmentDistanceFlat(Vector3 p, Vector3 a, Vector3 b)
        {
            p.y = a.y = b.y = 0f;
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }

        void OpenDoorsNear(Pet p)
        {
            if (!p.Inside) return;
            DoorReflection();
            if (mOpenAsEnemy == null || fDoorOpened == null) return;
            // The door list is refreshed at most every 4 s. The first scan that finds any doors
            // logs up to 12 of them, with their state.
            if (Time.time >= nextDoorScan)
            {
                nextDoorScan = Time.time + 4f;
                doorCache = UnityEngine.Object.FindObjectsOfType<DoorLock>();
                if (!doorsReported && doorCache.Length > 0)
                {
                    doorsReported = true;
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Doors in this facility: " + doorCache.Length);
                    for (int i = 0; i < doorCache.Length && i < 12; i++)
                    {
                        DoorLock d = doorCache[i];
                        if (d == null) continue;
                        bool open = false, lck = false;
                        try { open = (bool)fDoorOpened.GetValue(d); lck = fDoorLocked != null && (bool)fDoorLocked.GetValue(d); } catch { }
                        CozyPetPlugin.Log.LogInfo("[CozyPet]   door " + i + " '" + d.name + "' pos " + d.transform.position.ToString("0.0")
                            + " center " + DoorCenter(d).ToString("0.0") + (open ? " OPEN" : "") + (lck ? " LOCKED" : ""));
                    }
                }
            }
            // LastDoorPos is overwritten on every call, so from is the previous position; a zero
            // vector means there is none yet.
            Vector3 here = p.Go.transform.position;
            Vector3 from = p.LastDoorPos;
            p.LastDoorPos = here;
            // The heading comes from the flattened agent velocity. Below 0.2 m/s (a squared
            // magnitude of 0.04), it points at the agent's steering target if there is a path; if
            // it is still near zero, the pet's forward is used. Look-ahead is 0.6 × speed, clamped
            // to 1.5–6: a speed of 4 gives 2.4, and a speed of 1 gives 1.5.
            Vector3 v = p.Agent != null && p.Agent.enabled ? p.Agent.velocity : Vector3.zero;
            v.y = 0f;
            if (v.sqrMagnitude < 0.04f && p.Agent != null && p.Agent.enabled && p.Agent.hasPath)
            {
                v = p.Agent.steeringTarget - here;
                v.y = 0f;
            }
            if (v.sqrMagnitude < 0.0001f) v = p.Go.transform.forward;
            float lookAhead = Mathf.Clamp(v.magnitude * 0.6f, 1.5f, 6f);
            Vector3 ahead = here + v.normalized * lookAhead;
            foreach (DoorLock d in doorCache)
            {
                if (d == null) continue;
                Vector3 dc = DoorCenter(d);
                // Doors more than 2.5 units above or below the pet are skipped, so doors on other
                // floors are ignored.
                if (Mathf.Abs(dc.y - here.y) > 2.5f) continue;
                float dist = FlatDistance(dc, here);
                // Logs the case where the step from the previous position passed within 0.35 of a
                // closed door's centre. Steps of 3 or more units, such as teleports, are excluded.
                // Each door is logged once while it stays in passLogged.
                if (dist < 1.5f && from != Vector3.zero && FlatDistance(from, here) < 3f
                    && SegmentDistanceFlat(dc, from, here) < 0.35f && !passLogged.Contains(d))
                {
                    bool doorOpen = false;
                    try { doorOpen = (bool)fDoorOpened.GetValue(d); } catch { }
                    if (!doorOpen)
                    {
                        passLogged.Add(d);
                        CozyPetPlugin.Log.LogWarning("[CozyPet] Pet #" + p.Id + " WENT THROUGH a CLOSED door '" + d.name + "' at " + dc.ToString("0.0")
                            + " (speed " + v.magnitude.ToString("0.0") + ", waitUntil " + (p.DoorWaitUntil - Time.time).ToString("0.00") + "s, agent " + (p.Agent != null && p.Agent.enabled) + ").");
                    }
                }
                if (dist < 0.7f && !nearLogged.Contains(d))
                {
                    bool doorOpen = false;
                    try { doorOpen = (bool)fDoorOpened.GetValue(d); } catch { }
                    if (!doorOpen)
                    {
                        nearLogged.Add(d);
                        CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " is in a closed door '" + d.name + "' (dist " + dist.ToString("0.00") + ").");
                    }
                }
                // Doors are acted on only within 1.5 units. Between 0.9 and 1.5, the door must
                // also lie within 1.3 of the look-ahead segment, so doors beside or behind the pet
                // are ignored unless they are very close.
                if (dist > 1.5f) continue;
                if (dist > 0.9f && SegmentDistanceFlat(dc, here, ahead) > 1.3f) continue;
                try
                {
                    if ((bool)fDoorOpened.GetValue(d)) continue;
                    // A door within 0.9 of the next 1.4 units of the heading counts as blocking.
                    // Max only moves the wait time later, so a longer wait set earlier is kept.
                    bool blocking = dist < 1.6f && SegmentDistanceFlat(dc, here, here + v.normalized * 1.4f) < 0.9f;
                    if (blocking) p.DoorWaitUntil = Mathf.Max(p.DoorWaitUntil, Time.time + 0.25f);
                    // A locked door still makes a blocking pet wait, but no open is attempted.
                    if (fDoorLocked != null && (bool)fDoorLocked.GetValue(d))
                    {
                        if (dist < 1.6f && !lockedLogged.Contains(d))
                        {
                            lockedLogged.Add(d);
                            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " stopped at a locked door.");
                        }
                        continue;
                    }
                    if (blocking && !blockLogged.Contains(d))
                    {
                        blockLogged.Add(d);
                        CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " waits at a closed door until it opens.");
                    }
                    // doorCooldown belongs to PetWorld, so the 2.5 s per-door cooldown is shared
                    // by all pets and limits open calls for each door. The agent is stopped before
                    // the open call, and DoorWaitUntil is then set one second ahead.
                    if (doorCooldown.TryGetValue(d, out float cd) && Time.time < cd) continue;
                    doorCooldown[d] = Time.time + 2.5f;
                    if (p.Agent != null && p.Agent.enabled && p.Agent.isOnNavMesh) { p.Agent.isStopped = true; p.Agent.velocity = Vector3.zero; }
                    mOpenAsEnemy.Invoke(d, null);
                    p.DoorWaitUntil = Time.time + 1.0f;
                    CozyPetPlugin.Log.LogInfo("[CozyPet] Pet #" + p.Id + " stopped at the door (" + dist.ToString("0.0") + " m), opened it and waits for it to swing open.");
                }
                catch (Exception e)
                {
                    // Only the first failure is logged, so a repeating error does not flood the
                    // log.
                    if (!doorWarned)
                    {
                        doorWarned = true;
                        CozyPetPlugin.Log.LogWarning("[CozyPet] Door open failed: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The list is rebuilt at most every 10 s, but at once whenever it is empty. The deadline
        /// is set before the rebuild, so the Partner calls made while logging reuse the new list
        /// instead of scanning again. A missing isEntranceToBuilding field reads as false, a
        /// missing entranceId as 0, and a missing or null entrancePoint falls back to the
        /// teleport's own transform. Inactive teleports are skipped, and so are entries whose
        /// values fail to cast.
        /// </summary>
        List<Entrance> Entrances()
        {
            if (Time.time < nextEntranceScan && entrances.Count > 0) return entrances;
            nextEntranceScan = Time.time + 10f;
            entrances = new List<Entrance>();
            Type etype = typeof(EntranceTeleport);
            FieldInfo fOut = etype.GetField("isEntranceToBuilding", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            FieldInfo fId = etype.GetField("entranceId", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            FieldInfo fPoint = etype.GetField("entrancePoint", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            foreach (EntranceTeleport t in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                try
                {
                    entrances.Add(new Entrance
                    {
                        Tp = t,
                        ToBuilding = fOut != null && (bool)fOut.GetValue(t),
                        Id = fId != null ? (int)fId.GetValue(t) : 0,
                        Point = (fPoint != null ? fPoint.GetValue(t) as Transform : null) ?? t.transform
                    });
                }
                catch { }
            }
            // The signature combines the count with the planet name, so the list is logged again
            // only when either changes; Substring drops the count so that only the planet name is
            // printed.
            string sig = entrances.Count + ":" + (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName : "?");
            if (entrances.Count > 0 && sig != entranceLogSig)
            {
                entranceLogSig = sig;
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[CozyPet] Entrances on " + sig.Substring(sig.IndexOf(':') + 1) + ": " + entrances.Count);
                foreach (Entrance e in entrances)
                    sb.Append(" | id " + e.Id + (e.ToBuilding ? " outside" : " inside") + " '" + e.Tp.name + "' " + e.Point.position.ToString("0.0") + (Partner(e) == null ? " NO PAIR" : ""));
                CozyPetPlugin.Log.LogInfo(sb.ToString());
            }
            return entrances;
        }

        /// <summary>
        /// Entries whose ToBuilding equals p.Inside are skipped. An inside pet therefore uses
        /// entries with ToBuilding false, an outside pet entries with ToBuilding true, and only
        /// entries that have a partner count. Id 0 gets a 0.85 distance factor: at 10 units it
        /// counts as 8.5 and beats another id at 9. It returns null when nothing qualifies.
        /// </summary>
        Entrance EntranceFor(Pet p)
        {
            Entrance best = null;
            float bd = float.MaxValue;
            Vector3 pos = p.Go.transform.position;
            foreach (Entrance e in Entrances())
            {
                if (e.ToBuilding == p.Inside || Partner(e) == null) continue;
                float d = Vector3.Distance(pos, e.Point.position);
                if (e.Id == 0) d *= 0.85f;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first other entry with the same Id and the opposite ToBuilding, or null.
        /// Each call walks the whole list.
        /// </summary>
        Entrance Partner(Entrance e)
        {
            foreach (Entrance o in Entrances())
                if (o != e && o.Id == e.Id && o.ToBuilding != e.ToBuilding) return o;
            return null;
        }
    }
}
