// Stand-in for Unity's new Input System (UnityEngine.InputSystem, not available here): the
// Keyboard and Mouse devices with per-key controls. The host program presses a key with
// Keyboard.Press("g") / Mouse.PressLeft() / Mouse.Scroll(1); a press holds until the frame ends.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Simulated keyboard and mouse. Each device adds itself to a shared static list when built,
    /// and the static helpers mark controls as pressed or set the wheel. At frame end,
    /// InputDevice.EndFrameAll walks that list to release presses and clear the per-frame flags.
    /// Key holds only a subset of Unity's keys, and its numbers differ from Unity's, so an int cast
    /// does not carry over.
    /// </summary>
    public enum Key { None, Space, Enter, Tab, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Backspace, Delete, LeftShift, RightShift, LeftCtrl, RightCtrl,
        LeftAlt, RightAlt, UpArrow, DownArrow, LeftArrow, RightArrow, NumpadEnter }

    public class InputControl
    {
        public string name { get; internal set; } = "";
        public override string ToString() => name;
    }

    public class ButtonControl : InputControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
        public float ReadValue() => isPressed ? 1f : 0f;
        /// <summary>Presses the control for the current frame (it is released when the frame ends).</summary>
        public void Press() { isPressed = true; wasPressedThisFrame = true; }
        /// <summary>
        /// In Unity, isPressed stays true while a key is held. Here a press lasts one frame: a key
        /// pressed in frame N reads as released in frame N+1, with wasReleasedThisFrame true, and
        /// that flag clears at the end of N+1.
        /// </summary>
        internal void EndFrame() { if (wasPressedThisFrame) { wasPressedThisFrame = false; isPressed = false; wasReleasedThisFrame = true; } else wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public abstract class InputDevice : InputControl
    {
        static readonly List<InputDevice> all = new List<InputDevice>();
        protected InputDevice() { all.Add(this); }
        internal abstract void EndFrame();
        internal static void EndFrameAll() { foreach (var d in all) d.EndFrame(); }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Here this always holds a device unless a caller sets it to null, whereas Unity's
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public bool imeEnabled { get; private set; }
        public Keyboard()
        {
            name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl { keyCode = k, name = k.ToString().ToLowerInvariant() };
        }
        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : null;
        public ButtonControl anyKey { get; } = new ButtonControl { name = "anyKey" };
        public void SetIMEEnabled(bool enabled) { imeEnabled = enabled; }

        /// <summary>Presses a key on the current keyboard for this frame.</summary>
        public static void Press(Key key) { current?[key]?.Press(); current?.anyKey.Press(); }
        /// <summary>Presses a key by the name Keys.Pressed uses ("g", "escape", "5", "f5").</summary>
        public static void Press(string keyName)
        {
            string n = keyName.Trim();
            if (n.Length == 1 && char.IsDigit(n[0])) n = "Digit" + n;
            if (Enum.TryParse(n, true, out Key k)) Press(k);
            else throw new ArgumentException("Unknown key: " + keyName);
        }
        internal override void EndFrame() { foreach (var c in keys.Values) c.EndFrame(); anyKey.EndFrame(); }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        /// <summary>
        /// Nothing in this stub writes position, so it reads (0, 0) unless code in this assembly
        /// sets value, unlike Unity, which reports the pointer's screen position.
        /// </summary>
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Mouse() { name = "Mouse"; }
        /// <summary>Presses the left button of the current mouse for this frame.</summary>
        public static void PressLeft() => current?.leftButton.Press();
        /// <summary>Turns the current mouse's wheel for this frame (positive is up).</summary>
        public static void Scroll(float y) { if (current != null) current.scroll.value = new Vector2(0f, y); }
        internal override void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); middleButton.EndFrame(); scroll.value = Vector2.zero; }
    }
}
