/*
 * On the host, runs a save check in timed steps: it reads the loaded slot's saved unlock indexes
 * and ship item IDs through reflection, resets cushion unlock flags the save does not list, and
 * despawns or destroys cushion objects and pet supply items beyond what the save accounts for. It
 * also draws markers for fainted pets, with an arrow above each visible pet or on the screen edge
 * for one out of view, labelled with name, distance and inside/outside. When a foe hits a pet, it
 * turns the foe, plays its attack animation and sound, flashes the pet with a thud, and sends the
 * event to other clients, which replay it through ReceiveFx. Reflection lookups, attack clips and
 * attack triggers are cached in static fields after the first search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CozyPet
{
    internal sealed partial class PetWorld : MonoBehaviour
    {
        /// <summary>
        /// Does one step of the save check each time unscaled time passes freshCheckAt; a negative
        /// freshCheckAt means no check is pending. Step 0 records the slot name so one slot is
        /// checked only once, and reads the fresh flag once through TakeFresh into freshSlot, which
        /// later steps reuse.
        /// </summary>
        private void SaveCheckTick()
        {
            // Clients never run the check; only the host removes objects.
            if (!IsHost || freshCheckAt < 0f || UnityEngine.Time.unscaledTime < freshCheckAt)
                return;
            var file = PetSave.SlotName();
            if (checkStep == 0)
            {
                // Same slot as the last check, so the whole check is cancelled rather than
                // repeated.
                if (freshCheckedSlot == file) { freshCheckAt = -1f; return; }
                freshCheckedSlot = file;
                freshSlot = PetSave.TakeFresh(file);
            }
            // you bought an unlock recently - no double-check needed
            if (checkStep > 0 && LastUnlockBuy >= checkStartedAt) { freshCheckAt = -1f; return; }
            // Exceptions are caught here so checkStep still advances and the schedule keeps moving
            // after a failed step.
            try
            {
                CleanLeftovers(file, freshSlot, checkStep);
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Save check failed: " + e);
            }
            checkStep++;
            // Moves the deadline by the difference between consecutive offsets, so each offset
            // counts from the same base time. If checkTimes were {2, 5} and step 0 ran at
            // freshCheckAt 12, the next deadline is 12 - 2 + 5 = 15; after the last offset the
            // value becomes -1 and the check ends.
            freshCheckAt = checkStep < checkTimes.Length ? freshCheckAt - checkTimes[checkStep - 1] + checkTimes[checkStep] : -1f;
        }

        /// <summary>
        /// Scans every loaded assembly for a type named ES3 and caches the first match; while none
        /// is found, es3 stays null and each call scans again.
        /// </summary>
        private static Type Es3Type()
        {
            if (es3 != null) return es3;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType("ES3", false);
                if (t != null) { es3 = t; break; }
            }
            return es3;
        }

        /// <summary>
        /// Looks up a public static KeyExists taking two parameters whose second is a string, on
        /// each call, and returns false when the type or the method is missing.
        /// </summary>
        private static bool Es3Has(string key, string file)
        {
            var t = Es3Type();
            var m = t == null ? null : t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == "KeyExists" && x.GetParameters().Length == 2 && x.GetParameters()[1].ParameterType == typeof(string));
            return m != null && (bool)m.Invoke(null, new object[] { key, file });
        }

        /// <summary>
        /// Finds the generic static Load whose parameters are (string, string, T default), closes
        /// it over T and returns its result; returns def when the type or method cannot be found.
        /// </summary>
        private static T Es3Load<T>(string key, string file, T def)
        {
            var t = Es3Type();
            var m = t == null ? null : t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == "Load" && x.IsGenericMethodDefinition && x.GetParameters().Length == 3
                    && x.GetParameters()[0].ParameterType == typeof(string) && x.GetParameters()[1].ParameterType == typeof(string)
                    && x.GetParameters()[2].ParameterType.IsGenericParameter);
            if (m == null) return def;
            return (T)m.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { key, file, def });
        }

        /// <summary>
        /// Walks from the object up through every parent; true if any of them is one of the
        /// registered furniture prefabs, so templates and their children are never swept.
        /// </summary>
        private static bool IsTemplate(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (PetFurniture.Prefabs.Contains(t.gameObject)) return true;
            return false;
        }

        // Sweeps the whole scene for cushions and keeps only the ones the save wants (everything else is removed).
        private int SweepCushions(HashSet<int> saved, int step)
        {
            // Counts removed cushions; done keeps each root from being handled twice when several
            // of its children match.
            var removedCount = 0;
            var done = new HashSet<GameObject>();
            var found = new System.Text.StringBuilder();
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene validity
            // test below drops objects that belong to no scene.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go == null || !go.scene.IsValid() || done.Contains(go)) continue;
                var n = go.name ?? "";
                // Matches by component or by a name that starts with the furniture prefab name
                // followed by "(", as Unity's instantiated copy names do.
                if (go.GetComponent<PetCushionFurniture>() == null && !n.StartsWith("CozyPet_DogCushionFurniture(") && !n.StartsWith("CozyPet_CatCushionFurniture(")) continue;
                if (IsTemplate(go)) continue;
                // take the whole transform of the cushion (child chains are common here)
                var root = go.transform;
                while (root.parent != null && (root.parent.GetComponent<PetCushionFurniture>() != null || root.parent.name.StartsWith("CozyPet_"))) root = root.parent;
                // Add fails when this root was already reached through another child, so it is not
                // logged or removed twice.
                if (!done.Add(root.gameObject)) continue;
                var cushion = root.GetComponent<PetCushionFurniture>();
                var no = root.GetComponent<NetworkObject>();
                var spawned = no != null && no.IsSpawned;
                var kindIdx = cushion != null ? PetFurniture.IndexOf(cushion.Kind) : -1;
                // Kept only when it is network-spawned, carries a cushion component whose kind has
                // a registry index, and that index is in the saved set; an unspawned or
                // unrecognised cushion always goes.
                var wanted = spawned && kindIdx >= 0 && saved.Contains(kindIdx);
                found.Append(" | ").Append(root.name).Append(" scene=").Append(root.gameObject.scene.name)
                    .Append(" active=").Append(root.gameObject.activeInHierarchy).Append(" spawned=").Append(spawned)
                    .Append(" flags=").Append(root.gameObject.hideFlags).Append(" parent=").Append(root.parent != null ? root.parent.name : "-")
                    .Append(" pos=").Append(root.position.ToString("0.0")).Append(wanted ? " KEPT" : " REMOVED");
                if (wanted) continue;
                try
                {
                    // Spawned objects are despawned with destroy so every client loses them;
                    // unspawned ones only exist locally and are destroyed here.
                    if (spawned) no.Despawn(true); else UnityEngine.Object.Destroy(root.gameObject);
                    removedCount++;
                }
                catch (Exception e) { found.Append(" (" + e.Message + ")"); }
            }
            // The first step always logs, even with nothing found; later steps log only when some
            // cushion object was seen.
            if (found.Length > 0 || step == 0)
                CozyPetPlugin.Log.LogInfo("[CozyPet] Cushion sweep #" + (step + 1) + ": " + (found.Length > 0 ? found.ToString() : "no cushion objects in the scene"));
            return removedCount;
        }

        /// <summary>
        /// When fresh is true both saved lists are treated as empty, so every cushion flag is reset
        /// and every unheld pet item is removed.
        /// </summary>
        private void CleanLeftovers(string file, bool fresh, int step)
        {
            var ss = StartOfRound.Instance;
            if (ss == null || ss.unlockablesList == null) return;
            // A missing key and a null load result both become an empty array, so later code never
            // sees null.
            var hasUnlocks = !fresh && Es3Has("UnlockedShipObjects", file);
            var unlocks = !hasUnlocks ? new int[0] : Es3Load("UnlockedShipObjects", file, new int[0]) ?? new int[0];
            var wanted = new HashSet<int>(unlocks);
            var hasShipItems = !fresh && Es3Has("shipGrabbableItemIDs", file);
            var savedShipItems = !hasShipItems ? new int[0] : Es3Load("shipGrabbableItemIDs", file, new int[0]) ?? new int[0];
            var list = ss.unlockablesList.unlockables;
            var fixedCount = 0;
            var removed = 0;

            // 1) cushion flags that the save doesn't ask for -> back to the default ("not bought yet")
            foreach (var kind in new[] { SupplyKind.DogCushion, SupplyKind.CatCushion })
            {
                // A negative index means the kind has no entry in the unlockables list and is
                // skipped.
                var idx = PetFurniture.IndexOf(kind);
                if (idx < 0 || wanted.Contains(idx)) continue;
                // Only counted when ResetUnlockable returns true.
                if (PetFurniture.ResetUnlockable(list[idx])) fixedCount++;
                // any leftover cushion object in the scene goes too (unplug)
                foreach (var cu in LiveCushionsAll())
                {
                    if (cu.Kind != kind) continue;
                    var no = cu.GetComponentInParent<NetworkObject>();
                    try { if (no != null && no.IsSpawned) no.Despawn(true); else UnityEngine.Object.Destroy(cu.gameObject); removed++; }
                    catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Leftover cushion: " + e.Message); }
                }
            }
            PetFurniture.ForgetGiven();
            // The sweep uses the same saved set, so it also catches cushions whose unlock is saved
            // but which are not network-spawned.
            removed += SweepCushions(wanted, step);

            // 2) ship storage: if a CozyPet item isn't in the save, take it out of the ship and destroy it (items you own stay)
            var items = StartOfRound.Instance.allItemsList != null ? StartOfRound.Instance.allItemsList.itemsList : null;
            // Counts how many of each item type the save stores. Saved IDs [4, 4, 7] give item 4 a
            // budget of 2 and item 7 a budget of 1; IDs outside the items list are ignored.
            var budget = new Dictionary<Item, int>();
            foreach (var typeIdx in savedShipItems)
                if (items != null && typeIdx >= 0 && typeIdx < items.Count && items[typeIdx] != null) budget[items[typeIdx]] = (budget.TryGetValue(items[typeIdx], out var b0) ? b0 : 0) + 1;
            var kept = 0;
            var itemsRemoved = 0;
            // Each found item uses up one unit of its type's budget and is kept; once the budget
            // reaches zero, further copies are despawned, so the order FindObjectsOfType returns
            // decides which copies survive.
            foreach (var p in UnityEngine.Object.FindObjectsOfType<PetSupplyItem>())
            {
                // Held items and items not spawned on the network are skipped, so they are neither
                // kept nor removed.
                if (p == null || p.isHeld || p.NetworkObject == null || !p.NetworkObject.IsSpawned) continue;
                var it = p.itemProperties;
                if (it != null && budget.TryGetValue(it, out var left) && left > 0) { budget[it] = left - 1; kept++; continue; }
                try { p.NetworkObject.Despawn(true); itemsRemoved++; }
                catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Leftover item: " + e.Message); }
            }
            // Step 0 always logs a summary; later steps log only when something was reset or
            // removed.
            if (step == 0 || fixedCount + removed + itemsRemoved > 0)
                CozyPetPlugin.Log.LogInfo("[CozyPet] Save check #" + (step + 1) + " v0.8.1 " + file + (fresh ? " (deleted from the menu: starts clean)" : "")
                    + ": saved unlocks " + wanted.Count + (hasUnlocks ? "" : " (none in file)")
                    + ", saved items " + savedShipItems.Length + (hasShipItems ? "" : " (none in file)")
                    + " | cushion flags reset " + fixedCount
                    + ", leftover cushions removed " + removed + ", CozyPet items kept " + kept + ", leftover items removed " + itemsRemoved);
        }

        /// <summary>
        /// Builds a 64 by 64 white texture once and caches it in arrowTex; the shape lives only in
        /// alpha so callers tint it through GUI.color.
        /// </summary>
        private static Texture2D ArrowTex()
        {
            if (arrowTex != null) return arrowTex;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            arrowTex = t;
            var px = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    // arrow pointing up, white with a soft edge - drawn in red/orange by the color
                    var u = (x + 0.5f) / 64f - 0.5f;
                    // u runs from -0.5 to 0.5 across the width and v from 0 to 1 up the rows, row
                    // 0 being the bottom in SetPixels32.
                    var v = (y + 0.5f) / 64f;
                    // The head is a triangle whose half-width shrinks from about 0.35 at v = 0.42
                    // to zero at v = 0.98; outside it the value is negative.
                    var head = v > 0.42f ? (0.98f - v) * 0.62f - Mathf.Abs(u) : -1f;
                    // The shaft has a half-width of 0.13 between v = 0.04 and 0.46, overlapping
                    // the head's base so there is no gap.
                    var shaft = v <= 0.46f && v > 0.04f ? 0.13f - Mathf.Abs(u) : -1f;
                    // Scaling by 64 * 0.9 makes alpha ramp from 0 to 1 over roughly one pixel
                    // inside the shape's edge, which gives the soft border.
                    var a = Mathf.Clamp01(Mathf.Max(head, shaft) * 64f * 0.9f);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            arrowTex.SetPixels32(px);
            // Uploads without mipmaps and drops the CPU-side pixel copy, so the texture cannot be
            // read or edited afterwards.
            arrowTex.Apply(false, true);
            return arrowTex;
        }

        /// <summary>
        /// Uses immediate-mode GUI calls, which only draw when run from OnGUI.
        /// </summary>
        private void DrawFaintedMarkers()
        {
            var me = LocalPlayer;
            if (me == null || me.isPlayerDead) return;
            var cam = ViewCamera();
            if (cam == null) return;
            // Scale against a 1080-pixel-high screen; at 1440 pixels k is about 1.33 and the font
            // size becomes 29.
            var k = Screen.height / 1080f;
            if (locStyle == null)
            {
                locStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
                if (HudFont != null) locStyle.font = HudFont;
            }
            // Font size never drops below 12, whatever the resolution.
            locStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(22f * k));
            var red = new Color(1f, 0.38f, 0.34f);
            // Alpha pulses between 0.5 and 1.0 about once a second.
            var pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
            foreach (var p in pets.Values)
            {
                // Only fainted pets that are not resting and whose CarriedBy equals Pet.NoCarrier
                // get a marker.
                if (p == null || p.Go == null || !p.Fainted || p.Resting || p.CarriedBy != Pet.NoCarrier) continue;
                var pos = p.Go.transform.position + Vector3.up * 0.35f;
                var dist = Vector3.Distance(me.transform.position, p.Go.transform.position);
                // The place hint appears only when the pet and the local player are on different
                // sides of the facility.
                var loc = p.Inside != me.isInsideFactory
                    ? (p.Inside ? CozyPetPlugin.T(" · 시설 안", " · inside") : CozyPetPlugin.T(" · 밖", " · outside"))
                    : "";
                // the marker says WHOSE arrow this is and how far the pet is, wherever it floats.
                var who = p.DisplayName + " " + Mathf.RoundToInt(dist) + "m" + loc;
                var vp = cam.WorldToViewportPoint(pos);
                // Counts as visible only when in front of the camera and inside a margin of 4
                // percent of the width and 6 percent of the height; otherwise the edge arrow is
                // used.
                var visible = vp.z > 0.1f && vp.x > 0.04f && vp.x < 0.96f && vp.y > 0.06f && vp.y < 0.94f;
                var sz = 34f * k;
                var prev = GUI.color;
                if (visible)
                {
                    // on screen: a red arrow across the pet (pointing down) floating just above it; its name one
                    // pet-height above the arrow, both floating with it.
                    var cx = vp.x * Screen.width;
                    // Viewport y grows upward while GUI y grows downward, so it is flipped.
                    var gy = (1f - vp.y) * Screen.height;
                    var bob = Mathf.Sin(Time.unscaledTime * 4f) * 5f * k;
                    // The arrow floats 1.6 arrow-heights above the pet's screen point and bobs by
                    // up to 5 pixels at 1080p.
                    var r = new Rect(cx - sz / 2f, gy - sz * 1.6f + bob, sz, sz);
                    GUI.color = new Color(red.r, red.g, red.b, pulse);
                    var mat = GUI.matrix;
                    // The texture points up, so a 180 degree turn makes it point down at the pet;
                    // the matrix is restored right after so later drawing is not rotated.
                    GUIUtility.RotateAroundPivot(180f, r.center);
                    GUI.DrawTexture(r, ArrowTex());
                    GUI.matrix = mat;
                    LocLabel(new Rect(cx - 200f * k, r.y - 30f * k, 400f * k, 28f * k), who, red);
                }
                else
                {
                    // off screen: a red arrow on the screen edge pointing the way it's lying, nothing is hidden
                    var rel = cam.transform.InverseTransformPoint(pos);
                    var dx = rel.x;
                    // Camera-space y grows upward while GUI y grows downward, so it is flipped.
                    var dy = -rel.y;
                    // The local offset already points the way to turn for a point behind the
                    // camera; there a small x is replaced by 0.001 so the direction is never
                    // exactly vertical.
                    if (vp.z < 0f)
                    {
                        // behind the camera: the arrow pins to the nearest edge, pointing the short way; name by the arrow
                        if (Mathf.Abs(dx) < 0.05f) dx = 0.001f;
                    }
                    var dir = new Vector2(dx, dy);
                    // Falls back to straight up when the direction is too short to normalise.
                    if (dir.sqrMagnitude < 1e-4f) dir = Vector2.up;
                    dir.Normalize();
                    var halfW = Screen.width * 0.5f - 70f * k;
                    var halfH = Screen.height * 0.5f - 40f * k;
                    // Takes the smaller of the two distances to an inset rectangle so the point
                    // lands on its border. At 1920 by 1080 with k = 1, halfW is 890 and halfH 500;
                    // for dir (0.6, 0.8) the ratios are 1483 and 625, so scale is 625 and the
                    // arrow sits at (1335, 1040).
                    var scale = Mathf.Min(halfW / Mathf.Max(0.001f, Mathf.Abs(dir.x)), halfH / Mathf.Max(0.001f, Mathf.Abs(dir.y)));
                    var ctr = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                    var ep = ctr + dir * scale;
                    var r = new Rect(ep.x - sz / 2f, ep.y - sz / 2f, sz, sz);
                    // Angle for turning the up-pointing texture toward dir in GUI space: dir (0,
                    // -1) gives 0, dir (1, 0) gives 90 and turns the arrow to the right.
                    var ang = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
                    GUI.color = new Color(red.r, red.g, red.b, pulse);
                    var mat = GUI.matrix;
                    GUIUtility.RotateAroundPivot(ang, r.center);
                    GUI.DrawTexture(r, ArrowTex());
                    GUI.matrix = mat;
                    // The label sits 1.5 arrow sizes back toward the centre so it stays on screen
                    // beside the arrow.
                    var ne = ep - dir * (sz * 1.5f);
                    LocLabel(new Rect(ne.x - 200f * k, ne.y - 22f * k, 400f * k, 28f * k), who, red);
                }
                GUI.color = prev;
            }
        }

        /// <summary>
        /// Draws the text twice as a dark shadow offset down-left and down-right, then in the given
        /// colour on top. GUI.color is set to white so it does not tint textColor. locStyle must
        /// already exist, which DrawFaintedMarkers ensures.
        /// </summary>
        private static void LocLabel(Rect r, string text, Color col)
        {
            var prev = GUI.color;
            GUI.color = Color.white;
            locStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // Shadow offset is 2 pixels at 1080p and never under 1.
            var sh = Mathf.Max(1f, Screen.height / 1080f * 2f);
            GUI.Label(new Rect(r.x + sh, r.y + sh, r.width, r.height), text, locStyle);
            GUI.Label(new Rect(r.x - sh, r.y + sh, r.width, r.height), text, locStyle);
            locStyle.normal.textColor = col;
            GUI.Label(r, text, locStyle);
            GUI.color = prev;
        }

        /// <summary>
        /// Within 3 m the foe always sees the pet and beyond 25 m it never does. In between it
        /// calls the foe's own line-of-sight method, found by reflection and cached, aimed at a
        /// point 0.35 pet-scales above the pet. When the method is missing or throws, it falls back
        /// to a physics linecast.
        /// </summary>
        private static bool FoeSees(EnemyAI foe, Pet p, float d)
        {
            if (d < 3f) return true;
            if (d > 25f) return false;
            var tgt = p.Go.transform.position + Vector3.up * (0.35f * p.Scale);
            try
            {
                if (mLineOfSight == null)
                    foreach (var m in typeof(EnemyAI).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        if (m.Name == "CheckLineOfSightForPosition" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(Vector3)) { mLineOfSight = m; break; }
                if (mLineOfSight != null)
                {
                    var ps = mLineOfSight.GetParameters();
                    object[] args = new object[ps.Length];
                    args[0] = tgt;
                    for (var i = 1; i < ps.Length; i++)
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                    return (bool)mLineOfSight.Invoke(foe, args);
                }
            }
            catch { }
            var eye = foe.eye != null ? foe.eye.position : foe.transform.position + Vector3.up;
            var flags = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Falls back to a linecast from the foe's eye, or 1 m above it, using the round's
            // collider mask or every layer when the round does not exist; any hit blocks sight.
            return !Physics.Linecast(eye, tgt, flags, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Zeroing y turns the foe only around the vertical axis, and the turn is skipped when the
        /// pet is within 0.1 m, where the direction would be unstable. It plays the effects locally
        /// first, then sends them to every other client.
        /// </summary>
        private void FoeAttackFx(EnemyAI foe, Pet p)
        {
            if (foe == null) return;
            var dir = p.Go.transform.position - foe.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) foe.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            HitFx(foe, p);
            if (network == null || network.CustomMessagingManager == null) return;
            // The foe's network id (8 bytes) and the pet id (4 bytes) fit in 24 bytes; ReceiveFx
            // must read them in this same order.
            using (var w = new FastBufferWriter(24, Allocator.Temp))
            {
                var id = foe.NetworkObjectId;
                w.WriteValueSafe(ref id);
                var pid = p.Id;
                w.WriteValueSafe(ref pid);
                foreach (var c in network.ConnectedClientsIds)
                    if (c != network.LocalClientId)
                        network.CustomMessagingManager.SendNamedMessage(MsgFx, c, w);
            }
        }

        private void ReceiveFx(ulong sender, FastBufferReader r)
        {
            // Only clients act, and only on messages from the server, so the host does not replay
            // its own effect.
            if (IsHost || sender != NetworkManager.ServerClientId) return;
            r.ReadValueSafe(out ulong foeNetId);
            r.ReadValueSafe(out int id);
            try
            {
                EnemyAI foe = null;
                // A foe that is not spawned here leaves foe null; HitFx then plays only the pet
                // part, and an unknown pet id plays only the foe part.
                if (network != null && network.SpawnManager != null && network.SpawnManager.SpawnedObjects.TryGetValue(foeNetId, out var no) && no != null)
                    foe = no.GetComponent<EnemyAI>();
                pets.TryGetValue(id, out var p);
                HitFx(foe, p);
            }
            catch { }
        }

        private void HitFx(EnemyAI foe, Pet p)
        {
            if (foe != null) { PlayAttack(foe); PlayAttackSound(foe); }
            if (p == null || p.Go == null) return;
            // The pet flashes for 0.22 seconds and the thud plays 0.3 m above it, at
            // volume 0.9.
            p.Flash(0.22f);
            var clip = DamageThud();
            if (clip != null) AudioSource.PlayClipAtPoint(clip, p.Go.transform.position + Vector3.up * 0.3f, 0.9f);
        }

        /// <summary>
        /// The search runs once and its result, found or not, is kept; if the round object does not
        /// exist yet, the flag is cleared so a later call tries again.
        /// </summary>
        private static AudioClip DamageThud()
        {
            if (thudSearched) return damageThud;
            thudSearched = true;
            var ss = StartOfRound.Instance;
            if (ss == null) { thudSearched = false; return null; }
            // Three field names are tried in order, then any AudioClip field whose name contains
            // damage.
            foreach (var n in new[] { "damageSFX", "playerDamageSFX", "hurtSFX" })
            {
                var f = typeof(StartOfRound).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null && f.GetValue(ss) is AudioClip c && c != null) { damageThud = c; break; }
            }
            if (damageThud == null)
                foreach (var f in typeof(StartOfRound).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (f.FieldType == typeof(AudioClip) && f.Name.ToLowerInvariant().Contains("damage") && f.GetValue(ss) is AudioClip c && c != null) { damageThud = c; break; }
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet hit sound: " + (damageThud != null ? damageThud.name : "(none found)"));
            return damageThud;
        }

        /// <summary>
        /// Finds attack clips for each foe type once and caches them, empty arrays included, so a
        /// type without matches is not searched again.
        /// </summary>
        private static void PlayAttackSound(EnemyAI foe)
        {
            try
            {
                var t = foe.GetType();
                if (!attackSounds.TryGetValue(t, out var clips))
                {
                    var found = new List<AudioClip>();
                    // the strict words: the foe's actual ATTACK sound (hitplayer = what actually hits a player)
                    foreach (var word in new[] { "hitplayer", "attack", "stab", "bite", "slash", "swing", "lunge", "kill", "hit", "scream" })
                    {
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            var n = f.Name.ToLowerInvariant();
                            // exclude what's hearing (hit body in quicksand) and death
                            if (!n.Contains(word) || n.Contains("hitbody") || n.Contains("hurt") || n.Contains("die") || n.Contains("death")) continue;
                            if (f.FieldType == typeof(AudioClip) && f.GetValue(foe) is AudioClip c && c != null) found.Add(c);
                            else if (f.FieldType == typeof(AudioClip[]) && f.GetValue(foe) is AudioClip[] arr) foreach (var ac in arr) if (ac != null) found.Add(ac);
                        }
                        if (found.Count > 0) break;
                    }
                    clips = found.ToArray();
                    attackSounds[t] = clips;
                    CozyPetPlugin.Log.LogInfo("[CozyPet] " + t.Name + " attack sound for pets: " + (clips.Length == 0 ? "(none found)" : clips[0].name + (clips.Length > 1 ? " (+" + (clips.Length - 1) + ")" : "")));
                }
                if (clips.Length == 0) return;
                // Plays a random clip through the foe's effects source, else its voice source,
                // else as a one-shot at the foe's position.
                var src = foe.creatureSFX != null ? foe.creatureSFX : foe.creatureVoice;
                var pick = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (src != null) src.PlayOneShot(pick);
                else AudioSource.PlayClipAtPoint(pick, foe.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// The chosen trigger is cached by enemy name, or object name when the foe has no type,
        /// including a null result so a foe without a match is not searched again.
        /// </summary>
        private static void PlayAttack(EnemyAI foe)
        {
            var anim = foe.creatureAnimator;
            if (anim == null || !anim.isActiveAndEnabled) return;
            var key = foe.enemyType != null ? foe.enemyType.enemyName : foe.name;
            if (!attackTrigger.TryGetValue(key, out var trg))
            {
                trg = PickAttackTrigger(anim);
                attackTrigger[key] = trg;
                CozyPetPlugin.Log.LogInfo("[CozyPet] " + key + " attack animation for pets: " + (trg ?? "(none found)"));
            }
            if (trg == null) return;
            try { anim.SetTrigger(trg); } catch { }
        }

        /// <summary>
        /// Groups in AttackWords are tried in order, and words within a group in order; for each
        /// word every trigger parameter is scanned, so an earlier word always wins over a later
        /// one. Triggers naming hurt, damage, stun, death or being hit are skipped. The parameter's
        /// own spelling is returned because SetTrigger needs the exact name.
        /// </summary>
        private static string PickAttackTrigger(Animator anim)
        {
            try
            {
                var ps = anim.parameters;
                foreach (var words in AttackWords)
                    foreach (var w in words)
                        foreach (var p in ps)
                        {
                            if (p.type != AnimatorControllerParameterType.Trigger) continue;
                            var n = p.name.ToLowerInvariant();
                            if (n.Contains("hurt") || n.Contains("damage") || n.Contains("stun") || n.Contains("die") || n.Contains("death") || n.Contains("gethit") || n.Contains("hitenemy")) continue;
                            if (n.Contains(w)) return p.name;
                        }
            }
            catch { }
            return null;
        }
    }
}
