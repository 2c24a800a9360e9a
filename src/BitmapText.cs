/*
 * Loads a bitmap font once, from a PNG atlas and a space-separated glyph table in the plugin's ui
 * folder, and draws strings glyph by glyph through IMGUI. CanDraw, Measure and Draw each call Load
 * first, and Load runs at most once. If loading fails, ok stays false, so CanDraw returns false,
 * Measure returns 0 and Draw draws nothing. Glyph metrics are in atlas pixels and are multiplied
 * by each call's scale. Josa is separate from the font and appends one of two Korean particle
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace CozyPet
{
    // CozyPet 자체 비트맵 폰트(ui/font_atlas.png + font_atlas.txt).
    // 글리프가 하나라도 없으면 CanDraw가 false를 돌려준다.
    internal static class BitmapText
    {
        /// <summary>
        /// x, y, w and h are the glyph's rectangle in atlas pixels, with y counted from the image
        /// top. ox and oy offset the quad from the pen position and the baseline, and adv moves the
        /// pen.
        /// </summary>
        private struct Glyph { public float x, y, w, h, ox, oy, adv; }
        /// <summary>
        /// Keyed by code point, but lookups pass single chars. A character outside the BMP is
        /// therefore looked up as two separate surrogate halves.
        /// </summary>
        private static readonly Dictionary<int, Glyph> glyphs = new Dictionary<int, Glyph>();
        /// <summary>
        /// loaded is set before the try block, so a failed load is never retried. ok becomes true
        /// only after the whole table parses.
        /// </summary>
        private static bool loaded, ok;
        private static Texture2D atlas;
        /// <summary>
        /// Defaults stay in use until the file header replaces them.
        /// </summary>
        public static float Size = 36f, Ascent = 39f, Descent = 10f;
        private static float aw = 1f, ah = 1f;

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                string dir = Path.Combine(CozyPetPlugin.Folder, "ui");
                string png = Path.Combine(dir, "font_atlas.png"), txt = Path.Combine(dir, "font_atlas.txt");
                if (!File.Exists(png) || !File.Exists(txt)) { CozyPetPlugin.Log.LogWarning("[CozyPet] Font atlas missing."); return; }
                atlas = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                if (!ImageConversion.LoadImage(atlas, File.ReadAllBytes(png), true)) { atlas = null; return; }
                atlas.wrapMode = TextureWrapMode.Clamp; atlas.filterMode = FilterMode.Bilinear;
                var inv = CultureInfo.InvariantCulture;
                string[] lines = File.ReadAllLines(txt);
                // The header must hold size, ascent, descent, atlas width and atlas height. A
                // parse error jumps to the catch block with ok still false.
                var head = lines[0].Split(' ');
                Size = float.Parse(head[0], inv); Ascent = float.Parse(head[1], inv); Descent = float.Parse(head[2], inv);
                aw = float.Parse(head[3], inv); ah = float.Parse(head[4], inv);
                for (int i = 1; i < lines.Length; i++)
                {
                    var f = lines[i].Split(' ');
                    // Lines with fewer than eight fields are skipped. A repeated code point
                    // replaces the earlier entry.
                    if (f.Length < 8) continue;
                    int cp = int.Parse(f[0], inv);
                    glyphs[cp] = new Glyph { x = float.Parse(f[1], inv), y = float.Parse(f[2], inv), w = float.Parse(f[3], inv),
                        h = float.Parse(f[4], inv), ox = float.Parse(f[5], inv), oy = float.Parse(f[6], inv), adv = float.Parse(f[7], inv) };
                }
                ok = true;
            }
            catch (Exception ex) { CozyPetPlugin.Log.LogWarning("[CozyPet] Font atlas load failed: " + ex.Message); }
        }

        public static bool CanDraw(string s)
        {
            Load();
            if (!ok || s == null) return false;
            // One missing glyph rejects the whole string, whereas Measure and Draw skip missing
            // characters silently.
            foreach (char c in s) if (!glyphs.ContainsKey(c)) return false;
            return true;
        }

        public static float Measure(string s)
        {
            Load();
            float w = 0;
            if (!ok || s == null) return 0;
            foreach (char c in s) { Glyph g; if (glyphs.TryGetValue(c, out g)) w += g.adv; }
            return w;
        }

        // x 왼쪽, 세로 가운데 midY(=GUI.Label의 AnchorMiddleLeft, 좌표계는 IMGUI와 동일: y 아래로 증가).
        public static void DrawMiddle(float x, float midY, string s, float scale, Color color)
        {
            // With Ascent 39, Descent 10, scale 1 and midY 100, the baseline is 100 + 29 * 0.5 =
            // 114.5.
            float baseline = midY + (Ascent - Descent) * 0.5f * scale;
            Draw(x, baseline, s, scale, color);
        }

        public static void Draw(float x, float baseline, string s, float scale, Color color)
        {
            Load();
            if (!ok || s == null) return;
            var prev = GUI.color;
            // Multiplying by the current GUI.color alpha lets an enclosing fade apply. The
            // previous colour is restored at the end.
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            float px = x;
            foreach (char c in s)
            {
                Glyph g;
                if (glyphs.TryGetValue(c, out g))
                {
                    // A zero-width glyph, such as a space, draws no quad but still advances the
                    // pen.
                    if (g.w > 0)
                    {
                        var r = new Rect(px + g.ox * scale, baseline + g.oy * scale, g.w * scale, g.h * scale);
                        // Unity texture coordinates start at the bottom, so v is flipped. For y=0,
                        // h=36 and ah=512, v = 1 - 36/512.
                        var uv = new Rect(g.x / aw, 1f - (g.y + g.h) / ah, g.w / aw, g.h / ah);
                        GUI.DrawTextureWithTexCoords(r, atlas, uv);
                    }
                    px += g.adv * scale;
                }
            }
            GUI.color = prev;
        }

        // 받침 여부로 조사를 고른다. withFinal = 받침 O(이/을/은/과), withoutFinal = 받침 X(가/를/는/와).
        public static string Josa(string word, string withFinal, string withoutFinal)
        {
            // Null or empty input returns only the particle, without the word.
            if (string.IsNullOrEmpty(word)) return withoutFinal;
            char last = word[word.Length - 1];
            bool hasFinal;
            // Hangul syllables start at 0xAC00 and repeat every 28 final-consonant slots. 가
            // (0xAC00) gives remainder 0, so no final, and 각 (0xAC01) gives 1, so it has a final.
            if (last >= 0xAC00 && last <= 0xD7A3) hasFinal = (last - 0xAC00) % 28 != 0; // 한글 음절
            else if (char.IsDigit(last))
                hasFinal = ("0136780".IndexOf(last) >= 0) || (word.Length >= 2 && last == '0'); // 0/1/3/6/7/8/0(10,20…)
            else if (char.IsLetter(last)) hasFinal = "lmnLMN".IndexOf(last) >= 0;                 // 영어 읽기 받침
            else hasFinal = false;
            return word + (hasFinal ? withFinal : withoutFinal);
        }
    }
}
