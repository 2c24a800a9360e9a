/*
 * Draws a stack of pet status cards in the top-right corner with Unity's immediate-mode GUI, one
 * card per pet the local player controls, and exposes the same panel, ring, dot and highlight
 * drawing to other screens. Draw filters the pets, builds the styles, and then lays out each card
 * through DrawCard. DrawCard calls Status for the text, color and mood, Face for the portrait, and
 * WhereTag and DrawHearts for their rows. Every panel and bar is a generated rounded texture drawn
 * with nine-slice scaling. Textures are made once, and the GUIStyles are rebuilt only when the
 * screen height or the HUD scale setting changes. Drawing happens only in Repaint events, and the shared styles are changed
 * during a card and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CozyPet
{
    // Cozy HUD card: soft rounded panels, pill level badge, warm brown text,
    // a colored status dot. Panel textures are generated at runtime.
    internal static class PetHud
    {
        /// <summary>
        /// Cache of portrait textures keyed by species and mood. Null entries record that an icon
        /// was missing or failed to load, so the disk is checked only once per key.
        /// </summary>
        static readonly Dictionary<string, Texture2D> faces = new Dictionary<string, Texture2D>();
        static Texture2D card, shadow, ring, dot, paw, pill, barBack, barFill, barShine;
        static Texture2D xpBack, xpFill, foodBack, foodFill;
        static GUIStyle nameStyle, levelStyle, hpStyle, statusStyle, heartStyle, xpStyle;
        /// <summary>
        /// Scale the styles were last built for. The value -1 forces the first Build.
        /// </summary>
        static float builtFor = -1f;
        static readonly Color Brown = new Color(0.36f, 0.22f, 0.13f);
        static readonly Color Orange = new Color(0.95f, 0.58f, 0.27f);
        static readonly Color Cream = new Color(1f, 0.973f, 0.93f, 0.95f);
        static readonly Color Pink = new Color(1f, 0.42f, 0.55f);

        // Anti-aliased rounded rect (texture + corner radius).
        static Texture2D Rounded(int size, float radius, Color fill, Color border, float borderW)
        {
            // Clamp wrap keeps bilinear sampling at the slice edges from bleeding in texels from
            // the opposite side.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Each pixel is measured from its center to the nearest point of the inner
                    // rectangle inset by radius. Inside that rectangle d is 0, and in the corners
                    // d is the distance to the arc's center.
                    float px = x + 0.5f, py = y + 0.5f;
                    float cx = Mathf.Clamp(px, radius, size - radius);
                    float cy = Mathf.Clamp(py, radius, size - radius);
                    float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    // This gives a one-pixel soft edge. With size 64 and radius 18, pixel (0,0)
                    // has d≈24.7, so its alpha is 0. A pixel on a straight edge has d=17.5 and
                    // alpha 1.
                    float alpha = Mathf.Clamp01(radius - d + 0.5f);
                    // Pixels closer than borderW to the outline get the border color. On a
                    // straight edge this makes a band borderW pixels wide.
                    Color c = (radius - d) < borderW ? border : fill;
                    // Within the last pixel of the border band the colors are blended. For
                    // example, with borderW 3 and radius-d = 2.5, the result is halfway between
                    // border and fill.
                    if (borderW > 0 && (radius - d) >= borderW - 1f && (radius - d) < borderW)
                        c = Color.Lerp(border, fill, ((radius - d) - (borderW - 1f)));
                    c.a *= alpha;
                    pixels[y * size + x] = c;
                }
            t.SetPixels(pixels); t.Apply();
            return t;
        }

        internal static Texture2D MakeRounded(int size, float radius, Color fill, Color border, float borderW) =>
            Rounded(size, radius, fill, border, borderW);

        // 9-slice at an explicit on-screen rect and scale, for floating panels (naming dialog).
        // Corners kept at fixed size, edges and center stretched.
        internal static void NineAt(Rect r, Texture2D t, int border, float scale)
        {
            // Draws one slice. Skipped when the clamped border leaves no room for the edges or
            // center, so zero-size rects are never drawn.
            void Part(float x, float y, float w, float h, float u, float v, float uw, float vh)
            {
                if (w <= 0f || h <= 0f) return;
                GUI.DrawTextureWithTexCoords(new Rect(x, y, w, h), t, new Rect(u, v, uw, vh));
            }
            // The on-screen border is border texels times scale, capped at half the rect's shorter
            // side so opposite corners never overlap.
            float b = Mathf.Min(border * scale, Mathf.Min(r.width, r.height) / 2f);
            // Border as a UV fraction. For example, 18 on a 64-wide texture gives f≈0.281 and a
            // center span m≈0.438.
            float f = border / (float)t.width;
            float cw = r.width - 2f * b, ch = r.height - 2f * b;
            float m = 1f - 2f * f;
            // UV v runs from the bottom of the texture, so the screen's top row samples from 1-f
            // upward.
            Part(r.x, r.y, b, b, 0f, 1f - f, f, f);                 // top-left
            Part(r.x + b, r.y, cw, b, f, 1f - f, m, f);             // top
            Part(r.xMax - b, r.y, b, b, 1f - f, 1f - f, f, f);      // top-right
            Part(r.x, r.y + b, b, ch, 0f, f, f, m);                 // left
            Part(r.x + b, r.y + b, cw, ch, f, f, m, m);             // center
            Part(r.xMax - b, r.y + b, b, ch, 1f - f, f, f, m);      // right
            Part(r.x, r.yMax - b, b, b, 0f, 0f, f, f);              // bottom-left
            Part(r.x + b, r.yMax - b, cw, b, f, 0f, m, f);          // bottom
            Part(r.xMax - b, r.yMax - b, b, b, 1f - f, 0f, f, f);  // bottom-right
        }
        static Texture2D Circle(int size, Color fill, Color border, float borderW)
        {
            // With the radius at half the size, the inner rectangle shrinks to a single point and
            // the rounded rect becomes a circle.
            return Rounded(size, size / 2f, fill, border, borderW);
        }

        static Texture2D Paw(int size, Color c)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            // One pad + four toes, soft circles.
            var parts = new[] { new Vector2(0.5f, 0.34f), new Vector2(0.22f, 0.62f), new Vector2(0.41f, 0.80f), new Vector2(0.59f, 0.80f), new Vector2(0.78f, 0.62f) };
            var rad = new[] { 0.22f, 0.10f, 0.10f, 0.10f, 0.10f };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    var p = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                    float a = 0f;
                    for (int i = 0; i < 5; i++)
                    {
                        var d = p - parts[i];
                        // Scaling the vertical offset shrinks the pad's vertical reach to
                        // rad/1.25, which is 0.176 of the texture against 0.22 across.
                        if (i == 0) d.y *= 1.25f; // pad is taller
                        // The distance is converted to pixels for a one-pixel soft edge. Taking
                        // the maximum over all parts joins the circles into one shape.
                        var da = Mathf.Clamp01((rad[i] - d.magnitude) * size + 0.5f);
                        a = Mathf.Max(a, da);
                    }
                    px[y * size + x] = new Color(c.r, c.g, c.b, c.a * a);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        internal static Texture2D Face(PetSpecies s, string mood)
        {
            // Mood comes from Status and is one of Normal, Sleep or Happy.
            string key = s.ToString() + "_" + mood;
            if (faces.TryGetValue(key, out var t)) return t;
            t = null;
            try
            {
                string p = Path.Combine(CozyPetPlugin.Folder,
                    "CozyPet_" + (s == PetSpecies.Dog ? "Dog" : "Cat") + "Face_" + mood + ".png");
                if (File.Exists(p))
                {
                    // The 2x2 texture is a placeholder that LoadImage resizes to the image. The
                    // texture is marked non-readable after upload.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(t, File.ReadAllBytes(p), markNonReadable: true)) { t = null; }
                    else { t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; }
                }
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Face icon load failed: " + e.Message); }
            faces[key] = t;
            return t;
        }

        /// <summary>
        /// Builds the textures on first access so other screens can draw the dot before any card
        /// has been shown.
        /// </summary>
        internal static Texture2D DotTex { get { EnsureTextures(); return dot; } }

        internal static void Ring(Rect r)
        {
            EnsureTextures();
            GUI.DrawTexture(r, ring);
        }

        // The shared soft panel (shadow + cream + orange border) used by the HUD
        // card, the post-battle results, and the naming dialog.
        internal static void Panel(Rect r)
        {
            EnsureTextures();
            // The shadow is offset down and right by the HUD scale and drawn first, so the cream
            // card covers it except along those edges.
            Nine(new Rect(r.x + 3 * Scale, r.y + 5 * Scale, r.width, r.height), shadow, 20);
            Nine(r, card, 18);
        }

        // Soft tint marking a confirmed current selection (accent border, not a fill).
        static Texture2D highlight;
        internal static void Highlight(Rect r)
        {
            EnsureTextures();
            // Built lazily on first use, separately from EnsureTextures, and kept for the session.
            if (highlight == null)
                highlight = Rounded(32, 12f, new Color(1f, 0.86f, 0.7f, 0.9f), new Color(0.95f, 0.62f, 0.32f, 1f), 2f);
            Nine(r, highlight, 12);
        }

        static void EnsureTextures()
        {
            // All textures are created together, so a non-null card means the rest exist as well.
            if (card != null) return;
            // Each texture's corner radius matches the border passed to Nine where it is drawn,
            // such as 18 for card and 14 for bars, so corners keep their shape when stretched.
            card = Rounded(64, 18f, Cream, Orange, 3f);
            shadow = Rounded(64, 20f, new Color(0.25f, 0.12f, 0.05f, 0.28f), new Color(0.25f, 0.12f, 0.05f, 0.28f), 0f);
            ring = Circle(128, new Color(1f, 1f, 1f, 1f), Orange, 6f);
            dot = Circle(32, Color.white, Color.white, 0f);
            paw = Paw(64, new Color(0.95f, 0.58f, 0.27f, 0.35f));
            pill = Rounded(32, 15f, Orange, Orange, 0f);
            barBack = Rounded(32, 14f, new Color(1f, 0.86f, 0.89f, 1f), new Color(0.93f, 0.62f, 0.70f, 1f), 2f);
            barFill = Rounded(32, 14f, Pink, Pink, 0f);
            barShine = Rounded(32, 14f, new Color(1f, 1f, 1f, 0.35f), new Color(1f, 1f, 1f, 0.35f), 0f);
            xpBack = Rounded(32, 14f, new Color(1f, 0.95f, 0.93f, 1f), new Color(0.86f, 0.24f, 0.22f, 1f), 3f);
            xpFill = Rounded(32, 14f, new Color(0.30f, 0.80f, 0.36f, 1f), new Color(0.30f, 0.80f, 0.36f, 1f), 0f);
            foodBack = Rounded(32, 14f, new Color(1f, 0.96f, 0.90f, 1f), new Color(0.80f, 0.55f, 0.30f, 1f), 3f);
            foodFill = Rounded(32, 14f, new Color(0.98f, 0.66f, 0.25f, 1f), new Color(0.98f, 0.66f, 0.25f, 1f), 0f);
        }

        static void Build(Font font)
        {
            EnsureTextures();
            // Font sizes depend on Scale, so the styles are rebuilt whenever it (the screen height
            // or the HUD scale setting) differs from the last build.
            float s = Scale;
            if (builtFor == s && nameStyle != null) return;
            builtFor = s;
            // Each size scales from a 1080-pixel base and has a floor. At Scale 0.72 the name is
            // round(15.12) = 15.
            nameStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(12, Mathf.RoundToInt(21 * s)), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            levelStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(9, Mathf.RoundToInt(14 * s)), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            hpStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * s)), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            statusStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(10, Mathf.RoundToInt(15 * s)), alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            heartStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(11, Mathf.RoundToInt(19 * s)), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            xpStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(8, Mathf.RoundToInt(12 * s)), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            // Padding is zeroed so the row heights computed in DrawCard match the text boxes.
            foreach (var st in new[] { nameStyle, levelStyle, hpStyle, statusStyle, heartStyle, xpStyle })
            {
                if (font != null) st.font = font;
                st.normal.textColor = Brown;
                st.padding = new RectOffset(0, 0, 0, 0);
            }
            // Level and HP text sit on orange and pink fills, so they are white instead of brown.
            levelStyle.normal.textColor = Color.white;
            hpStyle.normal.textColor = Color.white;
            heartStyle.normal.textColor = Pink;
            xpStyle.normal.textColor = new Color(0.20f, 0.62f, 0.27f);
        }

        // The card scales with the game UI (screen height) and the player's
        // HUD scale setting.
        static float Scale
        {
            get
            {
                const float baseScale = 0.72f;
                // At 1080 pixels tall with HudScale 1 this gives 0.72. At 1440 pixels tall it
                // gives 0.96. The player setting is clamped to 0.5..2.5.
                return Screen.height / 1080f * baseScale
                    * Mathf.Clamp(CozyPetPlugin.HudScale.Value, 0.5f, 2.5f);
            }
        }

        // 9-slice at the HUD scale.
        static void Nine(Rect r, Texture2D t, int border) =>
            NineAt(r, t, border, Scale);

        internal static string Status(Pet p, out Color color, out string mood)
        {
            // The checks below run in priority order and the first match wins. Fainting and
            // resting outrank clips, carrying outranks sleep clips, and the Eat clip outranks
            // hunger warnings.
            string c = p.Clip;
            // The mood chosen here picks the portrait file through Face. Only Sleep and Happy
            // replace Normal.
            mood = "Normal";
            color = new Color(0.40f, 0.75f, 0.45f);
            var warm = new Color(0.97f, 0.60f, 0.25f);
            var cool = new Color(0.40f, 0.62f, 0.95f);
            var sleepy = new Color(0.66f, 0.52f, 0.90f);
            if (p.Fainted)
            {
                color = new Color(0.9f, 0.3f, 0.28f); mood = "Sleep";
                // Pet.NoCarrier in CarriedBy marks a fainted pet that nobody is carrying.
                if (p.CarriedBy == Pet.NoCarrier)
                    return p.Resting ? CozyPetPlugin.T("기절 · 회복 중", "Fainted · healing") : CozyPetPlugin.T("기절! 쿠션으로", "Fainted! To cushion");
                return CozyPetPlugin.T("기절 · 안겨 가는 중", "Fainted · carried");
            }
            if (p.Resting) { color = sleepy; mood = "Sleep"; return CozyPetPlugin.T("쿠션에서 자는 중 zZ", "Sleeping on its cushion zZ"); }
            if (c == "ScaredFlee") { color = new Color(0.9f, 0.3f, 0.28f); return CozyPetPlugin.T("무서워서 도망 중!", "Running away!"); }
            if (c == "Attack" || c == "Alert") { color = new Color(0.9f, 0.3f, 0.28f); return CozyPetPlugin.T("주인을 지키는 중!", "Protecting you!"); }
            if (c == "PickUp") { color = warm; return CozyPetPlugin.T("줍는 중", "Picking up"); }
            if (c == "PutDown") { color = warm; return CozyPetPlugin.T("내려놓는 중", "Putting down"); }
            if (p.Carried != null) { color = warm; mood = "Happy"; return p.Command == PetCommand.Collect ? CozyPetPlugin.T("모으러 가는 중", "Collecting") : CozyPetPlugin.T("폐품 배달 중", "Bringing scrap"); }
            if (c == "Sleep" || c == "LoafSleep") { color = sleepy; mood = "Sleep"; return p.Command == PetCommand.Stay ? CozyPetPlugin.T("기다리다 잠듦 zZ", "Asleep zZ") : CozyPetPlugin.T("쿨쿨 zZ", "Sleeping zZ"); }
            var bad = new Color(0.9f, 0.3f, 0.28f); var food = new Color(0.97f, 0.6f, 0.2f);
            if (c == "Eat") { color = food; mood = "Happy"; return CozyPetPlugin.T("냠냠 먹는 중", "Eating"); }
            if (p.Hunger <= 0f) { color = bad; return CozyPetPlugin.T("너무 배고파요 ㅠ", "Starving"); }
            // Hunger at or below 30 is reported only when the pet is nearly still and carrying
            // nothing, so a moving pet keeps its activity text.
            if (p.Hunger <= 30f && p.Speed < 0.25f && p.Carried == null) { color = food; return CozyPetPlugin.T("배고파요 (밥!)", "Hungry!"); }
            if (c == "Hit" || c == "Dislike") { color = bad; mood = "Normal"; return CozyPetPlugin.T("싫어요! 아파요", "Ouch! Stop it"); }
            // A MaxHp of 0 skips this check. For example, Hp 40 of 100 while standing still shows
            // the hurt text.
            if (p.MaxHp > 0 && p.Hp < p.MaxHp * 0.5f && p.Speed < 0.25f) { color = bad; return CozyPetPlugin.T("아파요 · 쿠션 필요", "Hurt · needs cushion"); }
            if (p.Command == PetCommand.Stay) { color = cool; return CozyPetPlugin.T("기다리는 중", "Waiting"); }
            if ((p.Command == PetCommand.Fetch || p.Command == PetCommand.Collect) && p.Speed > 0.25f) { color = warm; return CozyPetPlugin.T("폐품 찾는 중", "Searching"); }
            if (c == "Run") return CozyPetPlugin.T("달려오는 중", "Running");  // running to catch up
            if (c == "Walk") return CozyPetPlugin.T("따라오는 중", "Following");
            if (c == "Idle" || c == "Sit") return CozyPetPlugin.T("곁에 있어요 ♥", "With you ♥");
            if (c == "Happy" || c == "Petted") mood = "Happy";
            // Any clip not matched above falls through here, prefixed with a note symbol.
            return "♪ " + PetAssets.Display(c);
        }

        // Affection gauge: five hearts, 20 points each, popping briefly on change.
        static void DrawHearts(Pet p, Rect area, float k)
        {
            // For example, affection 55 gives per-heart values 55, 35, 15, -5 and -25. That makes
            // two full hearts, one half-tone heart and two faded hearts.
            int affection = Mathf.Clamp(p.LocalAffection, 0, 100);
            float since = Time.unscaledTime - p.AffectionChangedAt;
            // The pop grows to 1.35 at 0.35 s after a change and returns to 1 at 0.7 s, using a
            // half sine wave.
            float pop = since < 0.7f ? 1f + 0.35f * Mathf.Sin(since / 0.7f * Mathf.PI) : 1f;
            float size = 16f * k, gap = 1.5f * k;
            // Size by what fits: at large HUD scales five fixed-size hearts overflow the
            // card and clip the last heart.
            float total = size * 5f + gap * 4f;
            // Hearts are right-aligned in the area. When they would start left of it, the size is
            // shrunk so all five fit starting at the area's left edge.
            float x = area.xMax - total;
            if (x < area.x) { size = (area.width - gap * 4f) / 5f; x = area.x; }
            float cy = area.center.y;
            Color restore = GUI.color;
            for (int i = 0; i < 5; i++)
            {
                int value = affection - i * 20;
                Color col = value >= 20 ? new Color(1f, 0.38f, 0.52f)
                          : value >= 10 ? new Color(1f, 0.62f, 0.72f) : new Color(0.74f, 0.52f, 0.58f, 0.75f);
                float s = size * pop;
                GUI.color = col;
                // The scaled heart is centered on its unscaled slot. The label box is wider and
                // taller than the glyph so the enlarged heart is not cut off.
                GUI.Label(new Rect(x + i * (size + gap) + (size - s) / 2f, cy - s * 0.75f, s * 1.3f, s * 1.5f), "♥", HeartSmall(s));
            }
            GUI.color = restore;
        }

        /// <summary>
        /// One shared style is reused for every heart, and its font size is reset on each call. The
        /// text is white so GUI.color alone sets the heart's tint.
        /// </summary>
        static GUIStyle HeartSmall(float size)
        {
            if (heartSmall == null)
            {
                heartSmall = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0) };
                if (heartStyle != null && heartStyle.font != null) heartSmall.font = heartStyle.font;
            }
            heartSmall.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            heartSmall.normal.textColor = Color.white;
            return heartSmall;
        }
        static GUIStyle heartSmall;

        // Where a pet is when it is not with you: short form stays readable.
        static string WhereTag(Pet p, GameNetcodeStuff.PlayerControllerB local)
        {
            // An empty result means no tag, and DrawCard then reserves no space for it.
            if (local == null || p.Go == null) return "";
            // Being in a different area from the player takes precedence over distance.
            if (p.Inside != local.isInsideFactory)
                return p.Inside ? CozyPetPlugin.T("시설 안", "inside") : CozyPetPlugin.T("바깥", "outside");
            float d = Vector3.Distance(local.transform.position, p.Go.transform.position);
            // Only distances over 6 are shown, rounded. For example, 12.6 becomes "13m".
            return d > 6f ? Mathf.RoundToInt(d) + "m" : "";
        }

        internal static void Draw(IEnumerable<Pet> pets, GameNetcodeStuff.PlayerControllerB local, Font font)
        {
            // All layout and drawing in this class assumes one pass per frame. Drawing only in
            // Repaint skips the Layout and input passes.
            if (local == null || !CozyPetPlugin.ShowHud.Value || Event.current == null || Event.current.type != EventType.Repaint) return;  // GUI draws in Repaint only
            var mine = new List<Pet>();
            foreach (var p in pets) if (p.Controls(local.actualClientId)) mine.Add(p);
            // Returning before Build means styles and textures are not created until a controlled
            // pet exists.
            if (mine.Count == 0) return;
            Build(font);
            // At Scale 0.72 each card is 244.8 by 79.2 pixels, 21.6 pixels from the right and top
            // edges, with 7.2 pixels between cards.
            float s = Scale, w = 340 * s, h = 110 * s, gap = 10 * s, x = Screen.width - w - 30 * s, y = 30 * s;
            foreach (var p in mine)
            {
                DrawCard(p, local, new Rect(x, y, w, h), s);
                y += h + gap;
            }
        }

        static void DrawCard(Pet p, GameNetcodeStuff.PlayerControllerB local, Rect r, float k)
        {
            // Same shadow and card layering as Panel, drawn directly because Draw has already
            // ensured the textures.
            Nine(new Rect(r.x + 3 * k, r.y + 5 * k, r.width, r.height), shadow, 20);
            Nine(r, card, 18);
            // Two soft paw prints in the card's corner, watermark style.
            GUI.DrawTexture(new Rect(r.xMax - 40 * k, r.y + 8 * k, 26 * k, 26 * k), paw);
            GUI.DrawTexture(new Rect(r.xMax - 62 * k, r.y + 22 * k, 16 * k, 16 * k), paw);

            Color sc; string mood;
            // Status is taken before the portrait because its mood selects the face icon.
            var statusText = Status(p, out sc, out mood);

            // Portrait with a soft ring behind it.
            float face = 76 * k;
            var faceR = new Rect(r.x + 10 * k, r.y + (r.height - face) / 2f, face, face);
            GUI.DrawTexture(new Rect(faceR.x - 3 * k, faceR.y - 3 * k, face + 6 * k, face + 6 * k), ring);
            var icon = Face(p.Species, mood);
            // With no icon file, only the ring is drawn.
            if (icon != null) GUI.DrawTexture(faceR, icon);

            float tx = faceR.xMax + 12 * k;
            float tw = r.xMax - tx - 12 * k;

            // Row heights follow the font sizes so rows don't clip or overlap.
            float nameH = Mathf.Max(28 * k, nameStyle.fontSize * 1.45f);
            float statusH = Mathf.Max(22 * k, statusStyle.fontSize * 1.45f);
            float hpH = Mathf.Max(18 * k, hpStyle.fontSize * 1.35f);
            float gap = 3 * k;
            float xpH = Mathf.Max(11 * k, xpStyle.fontSize * 1.05f);
            float rowsH = nameH + hpH + statusH + xpH + gap * 3;
            // The four rows and their three gaps are centered vertically in the card.
            float y = r.y + (r.height - rowsH) / 2f;

            var nameC = new GUIContent(p.DisplayName);
            // 140k of the text width is held back for the level pill and hearts, with at least 40k
            // kept for the name, which is clipped by its style.
            float maxName = Mathf.Max(40 * k, tw - 56 * k - 84 * k);
            float nameW = Mathf.Min(nameStyle.CalcSize(nameC).x, maxName);
            GUI.Label(new Rect(tx, y, nameW, nameH), nameC, nameStyle);
            float levelH = Mathf.Max(20 * k, levelStyle.fontSize * 1.5f);
            // The pill is sized for a two-digit level.
            float pillW = Mathf.Max(50 * k, levelStyle.CalcSize(new GUIContent("Lv.10")).x + 12 * k);
            // The pill sits right after the measured name, so short names pull the pill and hearts
            // leftward.
            var pillR = new Rect(tx + nameW + 6 * k, y + (nameH - levelH) / 2f, pillW, levelH);
            Nine(pillR, pill, 15);
            GUI.Label(pillR, "Lv." + p.Level, levelStyle);
            // The hearts take whatever is left between the pill and the card's right edge.
            DrawHearts(p, new Rect(pillR.xMax + 4 * k, y, r.xMax - pillR.xMax - 14 * k, nameH), k);

            // Where the pet is, when it is not right beside you.
            string where = WhereTag(p, local);
            float y2 = y + nameH + gap;
            GUI.Label(new Rect(tx - 2 * k, y2 - 2 * k, 22 * k, hpH + 4 * k), "♥", heartStyle);
            var barR = new Rect(tx + 22 * k, y2, tw - 22 * k, hpH);
            Nine(barR, barBack, 14);
            // A MaxHp of 0 is shown as a full bar rather than dividing by zero.
            float frac = p.MaxHp > 0 ? Mathf.Clamp01(p.Hp / (float)p.MaxHp) : 1f;
            if (frac > 0.01f)
            {
                // The fill is at least as wide as it is tall, so a small fraction still shows a
                // round cap. Fractions of 0.01 or less draw nothing.
                var inner = new Rect(barR.x + 2 * k, barR.y + 2 * k, Mathf.Max(hpH - 4 * k, (barR.width - 4 * k) * frac), hpH - 4 * k);
                Color restore = GUI.color;
                // Below 35 percent health the pink fill is tinted lighter.
                if (frac < 0.35f) GUI.color = new Color(1f, 0.75f, 0.75f);
                Nine(inner, barFill, 14);
                GUI.color = restore;
                // The highlight strip covers the top 38 percent of the fill, inset 3k on each
                // side.
                Nine(new Rect(inner.x + 3 * k, inner.y + 1.5f * k, inner.width - 6 * k, inner.height * 0.38f), barShine, 14);
            }
            GUI.Label(barR, p.Hp + " / " + p.MaxHp, hpStyle);

            float y3 = y2 + hpH + gap;
            Color restoreC = GUI.color;
            GUI.color = sc;
            float d = 11 * k;
            // The dot texture is white, so GUI.color makes it the status color.
            GUI.DrawTexture(new Rect(tx + 5 * k, y3 + (statusH - d) / 2f, d, d), dot);
            GUI.color = restoreC;
            // The status text leaves room for the where-tag and stays on one line,
            // shrinking its font until it fits.
            float reserve = where.Length > 0 ? statusStyle.CalcSize(new GUIContent(where)).x + 8 * k : 0f;
            float statusW = Mathf.Max(20 * k, tw - 22 * k - reserve);
            int savedSize = statusStyle.fontSize;
            bool savedWrap = statusStyle.wordWrap;
            // Wrapping is turned off so CalcSize measures a single line.
            statusStyle.wordWrap = false;
            var content = new GUIContent(statusText);
            // For example, if text measures 180 against a width of 150, the font drops a point at
            // a time until it fits or reaches 9.
            while (statusStyle.fontSize > 9 && statusStyle.CalcSize(content).x > statusW)
                statusStyle.fontSize--;
            GUI.Label(new Rect(tx + 22 * k, y3, statusW, statusH), content, statusStyle);
            // The style is shared across cards and frames, so the shrunk size and later the
            // alignment and color must be put back.
            statusStyle.fontSize = savedSize;
            if (where.Length > 0)
            {
                var a = statusStyle.alignment; var savedColor = statusStyle.normal.textColor;
                statusStyle.alignment = TextAnchor.MiddleRight;
                statusStyle.normal.textColor = new Color(0.62f, 0.45f, 0.32f);
                // The tag spans the full text width but is right-aligned, so it lands in the space
                // reserved beside the status text.
                GUI.Label(new Rect(tx, y3, tw, statusH), where, statusStyle);
                statusStyle.alignment = a; statusStyle.normal.textColor = savedColor;
            }
            statusStyle.wordWrap = savedWrap;

            // Progression line: EXP bar, then the food bar beside it.
            float y4 = y3 + statusH + gap;
            float lbl = Mathf.Max(30 * k, xpStyle.CalcSize(new GUIContent("EXP")).x + 4 * k);
            GUI.Label(new Rect(tx + 1 * k, y4 - 2 * k, lbl, xpH + 4 * k), "EXP", xpStyle);
            // The EXP bar gets 55 percent of the width left after its label. The food label and
            // food bar take the rest up to the card's text edge.
            float barsW = tw - lbl;
            float foodLbl = Mathf.Max(24 * k, xpStyle.CalcSize(new GUIContent(CozyPetPlugin.T("밥", "Food"))).x + 6 * k);
            float xpBarW = barsW * 0.55f;
            var xpR = new Rect(tx + lbl, y4, xpBarW, xpH);
            var foodLblR = new Rect(xpR.xMax + 8 * k, y4 - 2 * k, foodLbl, xpH + 4 * k);
            var oldCol = xpStyle.normal.textColor;
            xpStyle.normal.textColor = new Color(0.80f, 0.45f, 0.12f);
            GUI.Label(foodLblR, CozyPetPlugin.T("밥", "Food"), xpStyle);
            xpStyle.normal.textColor = oldCol;
            // The food bar fills to the end of the text area and is never narrower than 10k.
            var foodR = new Rect(foodLblR.xMax, y4, Mathf.Max(10 * k, tx + tw - foodLblR.xMax), xpH);
            Nine(foodR, foodBack, 14);
            // Hunger is treated as 0..100, clamped, and higher values give a fuller bar.
            float hu = Mathf.Clamp01(p.Hunger / 100f);
            if (hu > 0.01f)
            {
                float pad = 2.5f * k;
                var inner = new Rect(foodR.x + pad, foodR.y + pad, Mathf.Max(xpH - pad * 2, (foodR.width - pad * 2) * hu), xpH - pad * 2);
                Color restoreF = GUI.color;
                // At 30 or below, the fill's green channel swings between 0.30 and 0.80, about
                // once a second, making it pulse toward red.
                if (p.Hunger <= 30f) GUI.color = new Color(1f, 0.55f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f), 0.50f);
                Nine(inner, foodFill, 14);
                GUI.color = restoreF;
            }
            // EXP bar
            Color restoreX = GUI.color;
            Nine(xpR, xpBack, 14);
            // Progress within the current level; full at the top level.
            float xpFrac = p.Level >= 10 ? 1f : Mathf.Clamp01((p.Xp - p.XpFloor) / (float)Mathf.Max(1, p.XpNext - p.XpFloor));
            if (xpFrac > 0.01f)
            {
                float pad = 2.5f * k;
                // As with the HP bar, the fill never gets narrower than its height, and the shine
                // strip covers its top 40 percent.
                var inner = new Rect(xpR.x + pad, xpR.y + pad, Mathf.Max(xpH - pad * 2, (xpR.width - pad * 2) * xpFrac), xpH - pad * 2);
                Nine(inner, xpFill, 14);
                Nine(new Rect(inner.x + 2 * k, inner.y + 1 * k, inner.width - 4 * k, inner.height * 0.4f), barShine, 14);
            }
            GUI.color = restoreX;
        }
    }
}
