// Stand-in for Unity's immediate-mode GUI, screen and legacy input (UnityEngine is not available
// here): nothing is drawn; GUI.Drawn is cleared each frame, to hold the text drawn in it (GUI.DrawnAt, where).
// Buttons report false unless GUI.ClickNext names the text of the button to press this frame;
// GUI.TypeNext is typed into the focused text field; the slider drawn right after the text
// GUI.SlideAfter moves to GUI.SlideTo.
// Also TextMeshPro's input field (TMPro), holding only its text.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Drawing calls add their text to GUI.Drawn, and the GUI overloads also add the rect to
    /// DrawnAt. Buttons and toggles go through GUI.Clicked, which removes the matching ClickNext
    /// entry, so each queued press answers one control. Input keeps pressed, held and released keys
    /// in sets. Input.EndFrame clears the pressed and released sets and ends the frame for the
    /// InputSystem devices.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height can be set here and stay at 1920 by 1080 until they are; in Unity both
        /// are read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class Font : Object
    {
        public int fontSize { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public bool dynamic => true;
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames ?? new string[0] };
        /// <summary>
        /// Always gives only "Arial", whatever fonts the system has.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            imagePosition = other.imagePosition; wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; contentOffset = other.contentOffset;
        }
        /// <summary>Approximate size: each character is 0.6 of the font size wide.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            float fs = fontSize > 0 ? fontSize : 13;
            int n = c?.text?.Length ?? 0;
            return new Vector2(n * fs * 0.6f + padding.horizontal, fs * 1.2f + padding.vertical);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            var s = CalcSize(c);
            if (!wordWrap || width <= 0f) return s.y;
            int lines = Mathf.Max(1, Mathf.CeilToInt((s.x - padding.horizontal) / Mathf.Max(1f, width - padding.horizontal)));
            return lines * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent c, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(c).x; }
        /// <summary>
        /// Makes a new empty style that carries only the name, unlike Unity, which looks the name
        /// up in the current GUI.skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.2f, 0.4f, 1f, 1f);
        public float cursorFlashSpeed { get; set; } = 1f;
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
    }

    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUISettings settings { get; } = new GUISettings();
    }

    public static class GUI
    {
        /// <summary>Text drawn during the current frame, in drawing order.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Button, toggle and slider texts that report a press; each is used once.</summary>
        public static readonly List<string> ClickNext = new List<string>();
        /// <summary>Where each text in Drawn was drawn (an empty rect for a text field's).</summary>
        public static readonly List<Rect> DrawnAt = new List<Rect>();
        internal static void BeginFrame() { Drawn.Clear(); DrawnAt.Clear(); }
        static string nextName, focused;

        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static string tooltip { get; set; } = "";

        internal static void Record(string text, Rect r = default) { if (!string.IsNullOrEmpty(text)) { Drawn.Add(text); DrawnAt.Add(r); } }
        internal static bool Clicked(string text)
        {
            if (text == null || !enabled) return false;
            int i = ClickNext.IndexOf(text);
            if (i < 0) return false;
            ClickNext.RemoveAt(i); changed = true; return true;
        }

        public static void Label(Rect r, string text) => Record(text, r);
        public static void Label(Rect r, string text, GUIStyle style) => Record(text, r);
        public static void Label(Rect r, GUIContent c) => Record(c?.text, r);
        public static void Label(Rect r, GUIContent c, GUIStyle style) => Record(c?.text, r);
        public static void Label(Rect r, Texture image) { }
        public static void Label(Rect r, Texture image, GUIStyle style) { }
        public static void Box(Rect r, string text) => Record(text, r);
        public static void Box(Rect r, string text, GUIStyle style) => Record(text, r);
        public static void Box(Rect r, GUIContent c) => Record(c?.text, r);
        public static void Box(Rect r, GUIContent c, GUIStyle style) => Record(c?.text, r);
        public static void Box(Rect r, Texture image) { }
        public static void Box(Rect r, Texture image, GUIStyle style) { }
        public static bool Button(Rect r, string text) { Record(text, r); return Clicked(text); }
        public static bool Button(Rect r, string text, GUIStyle style) { Record(text, r); return Clicked(text); }
        public static bool Button(Rect r, GUIContent c) { Record(c?.text, r); return Clicked(c?.text); }
        public static bool Button(Rect r, GUIContent c, GUIStyle style) { Record(c?.text, r); return Clicked(c?.text); }
        /// <summary>
        /// Buttons that show only a texture never report a press, since ClickNext is matched
        /// against text.
        /// </summary>
        public static bool Button(Rect r, Texture image) => false;
        public static bool Button(Rect r, Texture image, GUIStyle style) => false;
        public static bool Toggle(Rect r, bool value, string text) { Record(text, r); return Clicked(text) ? !value : value; }
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) { Record(text, r); return Clicked(text) ? !value : value; }
        public static bool Toggle(Rect r, bool value, GUIContent c, GUIStyle style) { Record(c?.text, r); return Clicked(c?.text) ? !value : value; }
        /// <summary>Text typed this frame; it goes into the focused text field ('\b' deletes a character).</summary>
        public static string TypeNext = "";
        static string Field(string text, int maxLength)
        {
            string name = nextName;
            Consume();
            if (TypeNext.Length > 0 && name != null && name == focused)
            {
                foreach (char c in TypeNext) text = c == '\b' ? (text.Length > 0 ? text.Substring(0, text.Length - 1) : text) : text + c;
                TypeNext = "";
            }
            text = Clip(text, maxLength);
            Record(text);
            return text;
        }
        public static string TextField(Rect r, string text) => Field(text, 0);
        public static string TextField(Rect r, string text, int maxLength) => Field(text, maxLength);
        public static string TextField(Rect r, string text, GUIStyle style) => Field(text, 0);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) => Field(text, maxLength);
        /// <summary>
        /// Ignores TypeNext and returns the text unchanged, unlike TextField here and unlike
        /// Unity's TextArea, which takes typing.
        /// </summary>
        public static string TextArea(Rect r, string text) { Consume(); return text; }
        public static string TextArea(Rect r, string text, GUIStyle style) { Consume(); return text; }
        static string Clip(string t, int max) => t != null && max > 0 && t.Length > max ? t.Substring(0, max) : t;
        static void Consume() { nextName = null; }
        /// <summary>The slider drawn right after this text takes SlideTo (once, this frame).</summary>
        public static string SlideAfter;
        public static float SlideTo;
        internal static float Slid(float value, float left, float right)
        {
            if (SlideAfter == null || !enabled || Drawn.Count == 0 || Drawn[Drawn.Count - 1] != SlideAfter) return value;
            SlideAfter = null; changed = true;
            return Mathf.Clamp(SlideTo, left, right);
        }
        /// <summary>
        /// Returns the value unchanged even when SlideAfter matches; only the
        /// GUILayout.HorizontalSlider overload without styles moves to SlideTo.
        /// </summary>
        public static float HorizontalSlider(Rect r, float value, float left, float right) => value;
        public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb) => value;
        public static float VerticalSlider(Rect r, float value, float top, float bottom) => value;
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() => focused ?? "";
        public static void FocusControl(string name) { focused = name; }
        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-pivot.x, -pivot.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0f), Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(new Vector3(-pivot.x, -pivot.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        /// <summary>
        /// Both conversions return the point unchanged, unlike Unity, which applies GUI.matrix and
        /// the offsets of open groups.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 p) => p;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("Width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("Height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("MinWidth", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("MaxWidth", w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption("MinHeight", h);
        public static GUILayoutOption MaxHeight(float h) => new GUILayoutOption("MaxHeight", h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("ExpandWidth", e ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool e) => new GUILayoutOption("ExpandHeight", e ? 1 : 0);

        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void BeginArea(Rect r, string text) => GUI.Record(text);
        public static void BeginArea(Rect r, string text, GUIStyle style) => GUI.Record(text);
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the position unchanged, so nothing scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) => pos;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Label(GUIContent c, params GUILayoutOption[] o) => GUI.Record(c?.text);
        public static void Label(GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(c?.text);
        public static void Label(Texture image, params GUILayoutOption[] o) { }
        public static void Box(string text, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(text);
        public static bool Button(string text, params GUILayoutOption[] o) { GUI.Record(text); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) { GUI.Record(text); return GUI.Clicked(text); }
        public static bool Button(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { GUI.Record(c?.text); return GUI.Clicked(c?.text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) { GUI.Record(text); return GUI.Clicked(text) ? !value : value; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) { GUI.Record(text); return GUI.Clicked(text) ? !value : value; }
        /// <summary>
        /// Returns the text unchanged, ignores TypeNext and records nothing in Drawn, unlike
        /// GUI.TextField here and unlike Unity, where the field can be edited.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] o) => text;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => text;
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) => text;
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] o) => GUI.Slid(value, left, right);
        /// <summary>
        /// This overload with styles ignores SlideAfter and never moves.
        /// </summary>
        public static float HorizontalSlider(float value, float left, float right, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] o) => value;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum IMECompositionMode { Auto, On, Off }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) { }
    }
    public enum CursorMode { Auto, ForceSoftware }

    /// <summary>Legacy input. The host program presses keys with Press; they count for the frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static string compositionString { get; set; } = "";
        public static Vector2 compositionCursorPos { get; set; }
        /// <summary>
        /// mousePosition, mouseScrollDelta and inputString can be set here; in Unity they are
        /// read-only and come from the devices. EndFrame clears the scroll delta and inputString
        /// but keeps mousePosition.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static void Press(KeyCode k) { down.Add(k); held.Add(k); }
        public static void Release(KeyCode k) { if (held.Remove(k)) up.Add(k); }
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => up.Contains(KeyCode.Mouse0 + b);
        /// <summary>
        /// Both axis reads always give 0 for any name, unlike Unity, which returns the axis value
        /// and throws for a name not set up in the Input Manager.
        /// </summary>
        public static float GetAxis(string name) => 0f;
        public static float GetAxisRaw(string name) => 0f;
        internal static void EndFrame()
        {
            down.Clear(); up.Clear(); inputString = ""; mouseScrollDelta = Vector2.zero;
            UnityEngine.InputSystem.InputDevice.EndFrameAll();
        }
    }
}

namespace TMPro
{
    /// <summary>TextMeshPro's input field: only its text.</summary>
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
