/*
 * Keeps pet-carried items in sync and visible, lands dropped items with a sound, and draws the
 * on-screen notices and pet command menu. On clients, drop messages from the server go through
 * ReceiveDrop to DropLocal. DropLocal stamps recentlyDropped so that MirrorCarry ignores stale
 * carry data for a short time, and queues the item in pendingDropSfx for TickDropSfx. AttachLocal
 * records the carried item's visible renderers, and OnBeginCamera turns them back on before each
 * camera renders. OnGUI wraps OnGUIInner, which builds styles and draws bubbles, markers, HUD,
 * menu, editors and the toast queue that PushToast and StartToast fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        // --- carry sync (server-authoritative, synced via the carry message) ---

        private void ReceiveDrop(ulong sender, FastBufferReader r)
        {
            // Only clients act on this message, and only when the server sent it, because the host
            // has already applied the drop itself.
            if (IsHost || sender != NetworkManager.ServerClientId) return;
            // Fields must be read in the same order they were written: pet id, item network id,
            // floor x/y/z, then the ship flag.
            r.ReadValueSafe(out int petId);
            r.ReadValueSafe(out ulong netId);
            r.ReadValueSafe(out float dx);
            r.ReadValueSafe(out float dy);
            r.ReadValueSafe(out float dz);
            r.ReadValueSafe(out bool inShip);

            var item = FindItem(netId);
            // A missing pet leaves p null, and DropLocal still lands the item without touching any
            // pet state.
            pets.TryGetValue(petId, out Pet p);
            if (item != null)
                DropLocal(p, item, new Vector3(dx, dy, dz), inShip);
        }

        // --- carry sync (server-authoritative) ---

        private void MirrorCarry(Pet p, ulong carried)
        {
            // Nothing changes when the id matches and either nothing is carried or the item is
            // already attached. If the id matches but Carried is still null, for example because
            // the item had not spawned locally yet, the attach is tried again.
            if (carried == p.CarriedId && (carried == 0 || p.Carried != null)) return;
            if (carried == 0)
            {
                if (p.Carried != null)
                {
                    p.Carried.isHeldByEnemy = false;
                    // The item is unparented only if it still follows this pet's mouth and no
                    // player has picked it up since.
                    if (p.Carried.parentObject == p.Mouth && !p.Carried.isHeld) p.Carried.parentObject = null;
                }
                p.Carried = null;
                p.CarriedRenderers = null;
                p.CarriedId = 0;
                return;
            }
            // An item dropped at time 10 ignores carry reports until time 11.5, so a late report
            // cannot snap it back into the mouth.
            if (recentlyDropped.TryGetValue(carried, out float stamp) && Time.time - stamp < 1.5f)
                return; // stale client carry info from before the item was set down
            // If the item cannot be found, AttachLocal returns early and CarriedId stays
            // unchanged, so the next call with the same id retries.
            AttachLocal(p, FindItem(carried), carried);
        }

        internal void HookCameras()
        {
            try
            {
                // Removing the handler before adding it keeps exactly one subscription, even
                // though AttachLocal calls this on every attach.
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Camera hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs before every camera renders. Only renderers captured in AttachLocal are restored,
        /// and entries destroyed since then are skipped.
        /// </summary>
        private void OnBeginCamera(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
        {
            foreach (var p in pets.Values)
            {
                if (p.Carried == null || p.CarriedRenderers == null) continue;
                foreach (var r in p.CarriedRenderers)
                {
                    if (r == null) continue;
                    // Something is force-hiding it. Undo it - visible is the right default.
                    if (r.forceRenderingOff || !r.enabled)
                    {
                        // The flag makes the message log only once, even though the restore
                        // happens on every camera and every frame.
                        if (!reportedHidden)
                        {
                            reportedHidden = true;
                            CozyPetPlugin.Log.LogInfo("[CozyPet] A carried item was hidden by another mod (forceOff=" + r.forceRenderingOff + ", enabled=" + r.enabled + "); showing it again.");
                        }
                        r.forceRenderingOff = false;
                        r.enabled = true;
                    }
                }
            }
        }

        private static void AttachLocal(Pet p, GrabbableObject item, ulong id)
        {
            if (item == null || p.Mouth == null) return;
            p.Carried = item;
            p.CarriedId = id;
            // Only renderers that were enabled, not force-hidden and active at attach time are
            // recorded. Parts of the item that were hidden on purpose therefore stay hidden.
            p.CarriedRenderers = new List<Renderer>();
            foreach (var r in item.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy) p.CarriedRenderers.Add(r);
            Active?.HookCameras();
            item.parentObject = p.Mouth;      // mouth carries, it doesn't grab
            item.isHeldByEnemy = true;
            // A fallTime of 1 marks any fall as finished while carried. DropLocal resets it to 0
            // to start a new fall, and TickDropSfx treats 1 or more as landed.
            item.fallTime = 1f;
            // The field is set by name through reflection, and a missing field is silently
            // skipped.
            SetFieldSafe(item, "hasHitGround", false);
            item.isInFactory = p.Inside;
        }

        private void DropLocal(Pet p, GrabbableObject item, Vector3 floor, bool inShip)
        {
            if (item == null) return;
            // Stamped before any early return, so even an item a player grabbed meanwhile blocks
            // stale carry reports for 1.5 seconds.
            recentlyDropped[item.NetworkObjectId] = Time.time;
            if (p != null && p.Carried == item) { p.Carried = null; p.CarriedRenderers = null; p.CarriedId = 0; }
            item.isHeldByEnemy = false;
            // When a player is holding the item, its position belongs to them, so none of the fall
            // setup below runs.
            if (item.isHeld) return;

            var wp = item.transform.position;
            item.parentObject = null;
            var sor = StartOfRound.Instance;
            // Ship drops go under the elevator transform and other drops under the props
            // container. With no StartOfRound the parent is null, which leaves the item at the
            // scene root.
            var container = inShip && sor != null ? sor.elevatorTransform : sor != null ? sor.propsContainer : null;
            item.transform.SetParent(container, true);          // keep the world position while re-parenting
            item.transform.position = wp;
            // The landing point is raised by the item's vertical offset. For example, a floor at y
            // 2.0 with an offset of 0.1 lands the item at y 2.1.
            var to = floor + Vector3.up * (item.itemProperties != null ? item.itemProperties.verticalOffset : 0f);
            // Start and target are converted into the new parent's local space when there is one,
            // so they match the transform the item now hangs under. With no parent they stay in
            // world space.
            item.startFallingPosition = container != null ? container.InverseTransformPoint(wp) : wp;
            item.targetFloorPosition = container != null ? container.InverseTransformPoint(to) : to;
            // Resetting fallTime and both landing flags starts a fresh fall, so the landing can be
            // detected again.
            item.fallTime = 0f;
            SetFieldSafe(item, "hasHitGround", false);
            SetFieldSafe(item, "reachedFloorTarget", false);
            if (p != null) item.isInFactory = p.Inside;
            if (inShip) SetInElevator(item);
            // TickDropSfx gets a two-second deadline. For example, a drop at time 10 must resolve
            // by time 12.
            pendingDropSfx[item] = Time.time + 2f;
        }

        // Play the drop clip ourselves when the game hasn't flagged the landing by the time
        // the item has fallen a full second or the wait runs out, so no drop stays pending forever.
        private void TickDropSfx()
        {
            if (pendingDropSfx.Count == 0) return;
            // Reflection lookups are cached on first use and only made once something is pending.
            if (hitGroundField == null) hitGroundField = typeof(GrabbableObject).GetField("hasHitGround", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (playDropSfx == null) playDropSfx = typeof(GrabbableObject).GetMethod("PlayDropSFX", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            List<GrabbableObject> done = null;
            foreach (var kv in pendingDropSfx)
            {
                var item = kv.Key;
                // Example: an item dropped at time 10 that reaches fallTime 1 at time 10.9 while
                // hasHitGround is still false gets its sound played here. If the game already set
                // hasHitGround, the entry is only cleared. A picked-up or destroyed item is
                // dropped silently.
                bool gone = item == null || item.isHeld || item.isHeldByEnemy;
                bool landed = !gone && hitGroundField != null && (bool)hitGroundField.GetValue(item);
                bool reached = !gone && item.fallTime >= 1f;
                if (gone || landed || reached || Time.time > kv.Value)
                {
                    if (!gone && !landed && playDropSfx != null)
                    {
                        // hasHitGround is set right after the clip plays, so the landing is marked
                        // and the clip is not played again for this drop.
                        try { playDropSfx.Invoke(item, null); hitGroundField?.SetValue(item, true); }
                        catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Drop sound: " + e.Message); }
                    }
                    (done ?? (done = new List<GrabbableObject>())).Add(item);
                }
            }
            // Entries are removed after the loop because changing a dictionary while enumerating
            // it throws.
            if (done != null) foreach (var d in done) pendingDropSfx.Remove(d);
        }

        private static void SetInElevator(GrabbableObject item)
        {
            try
            {
                var me = LocalPlayer;
                if (me == null) return;
                if (setInElevator == null)
                    setInElevator = typeof(PlayerControllerB).GetMethod("SetItemInElevator", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // The local player's instance is used to call SetItemInElevator with the item. If
                // the method is not found, the two flags are set directly instead.
                if (setInElevator != null) setInElevator.Invoke(me, new object[] { true, true, item });
                else { item.isInElevator = true; item.isInShipRoom = true; }
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] SetItemInElevator failed: " + e.Message); }
        }

        /// <summary>
        /// Any failure, including a missing field or a value of the wrong type, is swallowed, so
        /// callers never see an exception from here.
        /// </summary>
        private static void SetFieldSafe(object target, string field, object value)
        {
            try
            {
                var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) f.SetValue(target, value);
            }
            catch { }
        }

        private static GrabbableObject FindItem(ulong id)
        {
            // Zero means nothing is carried. Ids not in the spawn table, or objects without a
            // GrabbableObject, also give null.
            if (id == 0) return null;
            var mgr = NetworkManager.Singleton;
            if (mgr == null || mgr.SpawnManager == null) return null;
            if (mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no != null)
                return no.GetComponent<GrabbableObject>();
            return null;
        }

        // --- HUD (OnGUI, new Input System safe) ---

        internal static Font HudFont { get { return hudFont; } }

        private static void PushToast(ToastItem t)
        {
            // Every toast is logged, even one that is later discarded as a duplicate.
            CozyPetPlugin.Log.LogInfo("[CozyPet] " + t.Text);
            bool onScreen = toastCur != null && Time.unscaledTime <= toastUntil;
            // Repeating the text already on screen only restarts its timer, so it does not show
            // twice.
            if (onScreen && toastCur.Text == t.Text) { toastUntil = Time.unscaledTime + ToastTime; return; }
            foreach (var q in toastQueue) if (q.Text == t.Text) return;
            // With nothing showing, the toast starts at once and skips the queue.
            if (!onScreen) { StartToast(t); return; }
            if (t.High)
            {
                // Urgent ones go in front, still in arrival order.
                int i = 0;
                while (i < toastQueue.Count && toastQueue[i].High) i++;
                toastQueue.Insert(i, t);
            }
            else toastQueue.Add(t);
            // The queue holds at most four. The newest routine entry is evicted first, and the
            // last entry goes only when all four are high priority.
            while (toastQueue.Count > 4)
            {
                int drop = toastQueue.FindLastIndex(q => !q.High);
                toastQueue.RemoveAt(drop >= 0 ? drop : toastQueue.Count - 1);
            }
            // Don't make a high toast wait behind routine news already on screen.
            float hold = toastCur.High ? (t.High ? 2.0f : ToastTime) : 1.2f;
            // The current toast is shortened but never lengthened. Example: a routine toast
            // started at 10 gets a new toast at 10.5, so it ends at max(10.9, 11.2), which is
            // 11.2, unless it already ended sooner. The 0.4 floor leaves time for the fade-out.
            toastUntil = Mathf.Min(toastUntil, Mathf.Max(Time.unscaledTime + 0.4f, toastStart + hold));
        }

        private static void StartToast(ToastItem t)
        {
            toastCur = t;
            toastStart = Time.unscaledTime;
            // High-priority toasts stay for four seconds and others for ToastTime.
            toastUntil = Time.unscaledTime + (t.High ? 4.0f : ToastTime);
            CozyPetPlugin.Log.LogInfo("[CozyPet] (on screen) " + t.Text);
        }

        private static void BuildStyles()
        {
            // Styles are rebuilt only on first use or after the screen height changes.
            if (toastStyle != null && styleHeight == Screen.height) return;
            styleHeight = Screen.height;

            Font f = hudFont;
            if (f == null)
            {
                // The first font found in the list is used. If creation throws, f stays null and
                // the skin's default font is kept, and the creation is tried again on the next
                // rebuild.
                try { f = Font.CreateDynamicFontFromOSFont(new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "Arial" }, 32); }
                catch { }
                hudFont = f;
            }

            // Sizes scale from a 1080-pixel-tall screen. At 720 pixels u is about 0.667, so the
            // toast font becomes 20, never below 14.
            float u = Screen.height / 1080f;
            toastStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = Mathf.Max(14, Mathf.RoundToInt(30 * u)), fontStyle = FontStyle.Bold };
            if (f != null) toastStyle.font = f;
            toastStyle.normal.textColor = new Color(0.26f, 0.18f, 0.13f);

            shadowStyle = new GUIStyle(toastStyle);
            shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.75f);

            menuStyle = new GUIStyle(toastStyle) { alignment = TextAnchor.MiddleLeft, fontSize = Mathf.Max(13, Mathf.RoundToInt(26 * u)), padding = new RectOffset(Mathf.RoundToInt(16 * u), 0, 0, 0) };
            menuTitle = new GUIStyle(toastStyle) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.Max(12, Mathf.RoundToInt(22 * u)) };
            menuTitle.normal.textColor = new Color(0.91f, 0.5f, 0.2f);
            // The rounded background texture is made once and kept across rebuilds.
            if (toastBg == null) toastBg = PetHud.MakeRounded(64, 30, new Color(1f, 0.99f, 0.975f, 0.96f), new Color(0.96f, 0.87f, 0.78f, 1f), 3f);
        }

        internal static Texture2D Ui(string key, bool shared = false)
        {
            string lang = CozyPetPlugin.IsKorean ? "ko" : "en";
            string cacheKey = shared ? "*/" + key : lang + "/" + key;
            if (uiCache.TryGetValue(cacheKey, out Texture2D tex)) return tex;
            tex = null;
            try
            {
                string path = shared
                    ? Path.Combine(CozyPetPlugin.Folder, "ui", key + ".png")
                    : Path.Combine(CozyPetPlugin.Folder, "ui", lang, key + ".png");
                if (File.Exists(path))
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // The 2x2 texture is replaced by the decoded image size. If decoding fails,
                    // null is returned and cached.
                    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), true)) tex = null;
                    else
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                    }
                }
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] UI image " + key + ": " + e.Message); }
            uiCache[cacheKey] = tex;
            return tex;
        }

        private void OnGUI()
        {
            // The finally block records the frame's GUI time and the running maximum even when
            // drawing throws.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { OnGUIInner(); }
            finally
            {
                double ms = sw.Elapsed.TotalMilliseconds;
                perfGui += ms;
                if (ms > perfGuiMax) perfGuiMax = ms;
            }
        }

        private void OnGUIInner()
        {
            BuildStyles();
            // Bubbles, markers and the HUD draw only in the Repaint pass. Each sits in its own
            // try, so one failure does not stop the others, and warnings print only on frames that
            // are multiples of 600.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                try { DrawBubbles(); }
                catch (Exception e) { if (Time.frameCount % 600 == 0) CozyPetPlugin.Log.LogWarning("[CozyPet] Bubbles: " + e.Message); }
                try { DrawFaintedMarkers(); }
                catch (Exception e) { if (Time.frameCount % 600 == 0) CozyPetPlugin.Log.LogWarning("[CozyPet] Markers: " + e.Message); }
                try { PetHud.Draw(pets.Values, LocalPlayer, hudFont); }
                catch (Exception e) { if (Time.frameCount % 600 == 0) CozyPetPlugin.Log.LogWarning("[CozyPet] HUD: " + e.Message); }
            }
            if (MenuOpen) DrawMenu();
            if (PoseOpen)
            {
                try { DrawPoseEditor(); }
                catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Pose editor: " + e.Message); }
            }
            if (NamingOpen)
            {
                try { DrawNaming(); }
                catch (Exception e)
                {
                    CozyPetPlugin.Log.LogWarning("[CozyPet] Name window: " + e.Message);
                    // The naming window closes when drawing it throws, so the error does not
                    // repeat on every GUI event.
                    CloseNaming(false);
                }
            }

            // Advancing the queue runs on every GUI event, before the Repaint check, so an expired
            // toast gives way to the next one promptly.
            if (toastCur != null && Time.unscaledTime > toastUntil)
            {
                toastCur = null;
                if (toastQueue.Count > 0)
                {
                    StartToast(toastQueue[0]);
                    toastQueue.RemoveAt(0);
                }
            }
            if (toastCur == null || Event.current == null || Event.current.type != EventType.Repaint) return;

            // The toast fades out over its last 0.4 seconds and eases in over its first 0.18
            // seconds. At 0.09 seconds, t is 0.5 and ease is 0.75, giving a scale factor of 0.98
            // and a slide of 3.5 units still to go.
            float fade = Mathf.Clamp01((toastUntil - Time.unscaledTime) / 0.4f);
            float t = Mathf.Clamp01((Time.unscaledTime - toastStart) / 0.18f);
            float ease = 1f - (1f - t) * (1f - t);
            float sc = Screen.height / 1080f * 0.5f * (0.92f + 0.08f * ease);
            float y = Screen.height * 0.74f + (1f - ease) * 14f * Screen.height / 1080f;
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, fade * ease);
            try
            {
                // Drawing tries the framed dynamic toast first, then a per-language image named by
                // Key, and finally a plain text box.
                if (toastCur.Dynamic && DrawDynamicToast(toastCur, sc, y)) return;
                var img = toastCur.Key != null ? Ui(toastCur.Key) : null;
                if (img != null)
                {
                    float iw = img.width * sc, ih = img.height * sc;
                    GUI.DrawTexture(new Rect((Screen.width - iw) / 2f, y, iw, ih), img);
                    return;
                }
                var content = new GUIContent(toastCur.Text);
                var size = toastStyle.CalcSize(content);
                float bw = size.x + Screen.height * 0.05f;
                float bh = size.y + Screen.height * 0.025f;
                var box = new Rect((Screen.width - bw) / 2f, y, bw, bh);
                PetHud.NineAt(box, toastBg, 30, Screen.height / 1080f * 0.5f);
                GUI.Label(new Rect(box.x + Screen.height * 0.025f, box.y, box.width, box.height), content, toastStyle);
            }
            finally { GUI.color = prev; }
        }

        private static bool DrawDynamicToast(ToastItem t, float sc, float y)
        {
            // The left cap is chosen by the toast's kind, falling back to the info cap. All three
            // pieces are needed, otherwise the caller uses another style.
            var left = Ui("tf_left_" + t.Kind, true) ?? Ui("tf_left_info", true);
            var mid = Ui("tf_mid", true);
            var right = Ui("tf_right", true);
            if (left == null || mid == null || right == null) return false;

            bool bitmap = BitmapText.CanDraw(t.Text);
            // Widths are in image pixels before scaling, so a measured GUI width is divided by sc.
            // Text is never treated as narrower than 60.
            float textW = bitmap ? BitmapText.Measure(t.Text) : toastStyle.CalcSize(new GUIContent(t.Text)).x / sc;
            textW = Mathf.Max(textW, 60f);
            // Example: a left cap of 120, text of 200 and a right cap of 40 give a total of 368
            // and a middle of 208. The extra 1 pixel on the middle piece overlaps the right cap.
            float total = left.width + textW + 34f + 14f;
            float midW = Mathf.Max(1f, total - left.width - right.width);
            float x = (Screen.width - total * sc) / 2f;
            float h = left.height * sc;
            GUI.DrawTexture(new Rect(x, y, left.width * sc, h), left);
            GUI.DrawTexture(new Rect(x + left.width * sc, y, midW * sc + 1f, h), mid);
            GUI.DrawTexture(new Rect(x + (left.width + midW) * sc, y, right.width * sc, h), right);
            float tx = x + left.width * sc;
            // The text sits 68 image pixels below the frame's top, scaled, and starts right after
            // the left cap.
            float ty = y + 68f * sc;
            if (bitmap) BitmapText.DrawMiddle(tx, ty, t.Text, sc, new Color(0.259f, 0.18f, 0.133f));
            else GUI.Label(new Rect(tx, ty - 30f * sc, textW * sc + 40f, 60f * sc), t.Text, toastStyle);
            return true;
        }

        private static bool DefaultMenuKeys()
        {
            // The picture menu is used only while the five menu keys are still 1 to 5. Otherwise
            // the text menu shows the keys actually set.
            for (int i = 0; i < 5; i++)
                if (CozyPetPlugin.MenuKeys[i].Value.Trim() != (i + 1).ToString()) return false;
            return true;
        }

        private void DrawMenu()
        {
            float u = Screen.height / 1080f;
            float rowH = 52 * u;

            int curId = -1;
            var local = LocalPlayer;
            if (local != null) curId = CurrentCommand(local);

            var titleImg = Ui("menu_title");
            var footerImg = Ui("menu_footer");
            var rows = new Texture2D[5];
            bool art = titleImg != null && footerImg != null && DefaultMenuKeys();
            // If any row image is missing, the whole menu falls back to text.
            for (int i = 0; i < rows.Length && art; i++) { rows[i] = Ui("menu_row" + i); if (rows[i] == null) art = false; }
            if (art)
            {
                float sc = 0.6f * u, pad = 22f * u, rowH2 = 50f * u;
                float titleH = titleImg.height * sc + 6 * u, footH = footerImg.height * sc;
                float w = Mathf.Max(titleImg.width, footerImg.width) * sc;
                foreach (var r in rows) w = Mathf.Max(w, r.width * sc + 70 * u);
                float gap = 10 * u;
                float W = w + pad * 2;
                // Height adds the padding, the title, five rows, the gap before the last row, a
                // small margin and the footer.
                float H = pad + titleH + rowH2 * 5 + gap + 8 * u + footH + pad * 0.8f;
                var b = new Rect(Screen.width * 0.6f, (Screen.height - H) / 2f, W, H);
                PetHud.Panel(b);
                GUI.DrawTexture(new Rect(b.x + pad, b.y + pad * 0.8f, titleImg.width * sc, titleImg.height * sc), titleImg);
                for (int i = 0; i < 5; i++)
                {
                    // The fifth row is pushed down by the gap, with a thin divider drawn above it.
                    float gy = i == 4 ? gap : 0f;
                    var row = new Rect(b.x + pad * 0.5f, b.y + pad * 0.8f + titleH + i * rowH2 + gy, W - pad, rowH2 - 6 * u);
                    if (i == 4)
                    {
                        var col = GUI.color; GUI.color = new Color(0.95f, 0.8f, 0.66f, 0.9f);
                        GUI.DrawTexture(new Rect(row.x + pad * 0.5f, row.y - gap * 0.5f - 3 * u, row.width - pad, 2 * u), PetHud.DotTex);
                        GUI.color = col;
                    }
                    if (i == menuHighlight) PetHud.Highlight(row);
                    var tex = rows[i];
                    GUI.DrawTexture(new Rect(row.x + pad * 0.5f, row.y + (row.height - tex.height * sc) / 2f, tex.width * sc, tex.height * sc), tex);
                    // A green dot marks the command the local player's pets are following now.
                    // curId stays -1 with no local player, so no row is marked.
                    if (i == curId)
                    {
                        float dd = 10 * u;
                        var col = GUI.color; GUI.color = new Color(0.4f, 0.75f, 0.45f);
                        GUI.DrawTexture(new Rect(row.xMax - 22 * u, row.y + (row.height - dd) / 2f, dd, dd), PetHud.DotTex);
                        GUI.color = col;
                    }
                }
                GUI.DrawTexture(new Rect(b.x + pad, b.yMax - pad * 0.7f - footH, footerImg.width * sc, footH), footerImg);
                return;
            }

            float W2 = 470 * u;
            string[] labels = { CozyPetPlugin.T("날 따라와", "Follow me"), CozyPetPlugin.T("멈춰서 기다려", "Stay"), CozyPetPlugin.T("나에게 주워와", "Fetch to me"), CozyPetPlugin.T("이곳에 모아 (바라보는 곳)", "Collect here (where you look)"), CozyPetPlugin.T("이름 지어주기", "Name your pets") };
            float titleH2 = 44 * u;
            // Height covers the title, one row per label, a margin and the footer hint.
            float H2 = titleH2 + rowH * labels.Length + 14 * u + 34 * u;
            var box = new Rect(Screen.width * 0.62f, (Screen.height - H2) / 2f, W2, H2);
            PetHud.Panel(box);
            string key = CozyPetPlugin.CommandKey.Value;
            GUI.Label(new Rect(box.x, box.y + 4 * u, W2, titleH2), CozyPetPlugin.T("펫 명령", "Pet command"), menuTitle);
            for (int i = 0; i < labels.Length; i++)
            {
                var row = new Rect(box.x + 8 * u, box.y + titleH2 + i * rowH, W2 - 16 * u, rowH - 6 * u);
                if (i == menuHighlight) PetHud.Highlight(row);
                string tag = i == curId ? CozyPetPlugin.T("  (지금)", "  (now)") : "";
                GUI.Label(row, "[" + CozyPetPlugin.MenuKeys[i].Value + "]  " + labels[i] + tag, menuStyle);
            }
            GUI.Label(new Rect(box.x, box.y + H2 - 38 * u, W2, 32 * u), CozyPetPlugin.T("휠: 고르기 · 클릭/" + key + ": 결정", "Wheel: select · Click/" + key + ": confirm"), menuTitle);
        }

        private static string DefaultName(byte species)
        {
            // Species 1 is named as a cat and every other value as a dog, in the current language.
            if (species != (byte)PetSpecies.Cat) return CozyPetPlugin.T("강아지", "Doggy");
            return CozyPetPlugin.T("고양이", "Kitty");
        }
    }
}
