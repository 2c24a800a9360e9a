/*
 * Reads keyboard keys and the left mouse button, and toggles IME, through the new input system's
 * Keyboard and Mouse types found by reflection at runtime. Each device type is bound lazily on
 * first use, and the property lookups are cached in static fields, so per-frame calls only invoke
 * getters. Each entry point catches failures and reports false or does nothing instead of
 * throwing. Each device binding is attempted only once per session.
 */
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace CozyPet
{
    // No UnityEngine.Input: the game ships with the new Input System backend,
    // which throws InvalidOperationException from Input.GetKeyDown. These
    // helpers reach Keyboard.current via reflection so the DLL compiles
    // against both input backends (built via .NET SDK + legacy mono csc).
    internal static class Keys
    {
        static bool init;
        static PropertyInfo current, pressedProp;
        static System.Type keyboardType;

        static void Init()
        {
            if (init) return;
            // Set before the try, so a failed bind is not attempted again every frame.
            init = true;
            try
            {
                // The assembly-qualified lookup is tried first; if it fails, every loaded assembly
                // is searched by full type name.
                keyboardType = System.Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                if (keyboardType == null)
                {
                    foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        keyboardType = asm.GetType("UnityEngine.InputSystem.Keyboard");
                        if (keyboardType != null) break;
                    }
                }
                // Only the static current property is resolved here; key properties are resolved
                // per name in Pressed.
                if (keyboardType != null)
                    current = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                // With current null, Pressed returns false for every key.
                if (current == null)
                    CozyPetPlugin.Log.LogWarning("[CozyPet] Keyboard input unavailable; keys disabled.");
            }
            catch (System.Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Input binding failed: " + e.Message);
            }
        }

        static PropertyInfo mouseCurrent, mouseScroll, mouseLeft;
        static bool mouseInit;
        static MethodInfo readValue;
        static PropertyInfo leftPressed;

        static void InitMouse()
        {
            if (mouseInit) return;
            mouseInit = true;
            try
            {
                var t = System.Type.GetType("UnityEngine.InputSystem.Mouse, Unity.InputSystem");
                if (t == null)
                    foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        t = asm.GetType("UnityEngine.InputSystem.Mouse");
                        if (t != null) break;
                    }
                if (t == null) return;
                // mouseCurrent and mouseLeft drive LeftClick; if either lookup fails, LeftClick
                // reports false.
                mouseCurrent = t.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                mouseScroll = t.GetProperty("scroll", BindingFlags.Public | BindingFlags.Instance);
                mouseLeft = t.GetProperty("leftButton", BindingFlags.Public | BindingFlags.Instance);
            }
            catch (System.Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Mouse binding failed: " + e.Message);
            }
        }

        /// <summary>The mouse wheel's movement this frame (positive is up); 0 without a mouse.</summary>
        internal static float Scroll()
        {
            InitMouse();
            try
            {
                object m = mouseCurrent?.GetValue(null, null);
                if (m == null || mouseScroll == null) return 0f;
                object ctl = mouseScroll.GetValue(m, null);
                if (ctl == null) return 0f;
                // Resolved from the first control seen and then reused, as LeftClick does.
                if (readValue == null) readValue = ctl.GetType().GetMethod("ReadValue", System.Type.EmptyTypes);
                object v = readValue?.Invoke(ctl, null);
                return v is UnityEngine.Vector2 d ? d.y : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>True on the frame the left mouse button goes down.</summary>
        internal static bool LeftClick()
        {
            InitMouse();
            try
            {
                object m = mouseCurrent?.GetValue(null, null);
                if (m == null || mouseLeft == null) return false;
                object btn = mouseLeft.GetValue(m, null);
                if (btn == null) return false;
                // The button's wasPressedThisFrame property is resolved from the first button seen
                // and then reused.
                if (leftPressed == null)
                    leftPressed = btn.GetType().GetProperty("wasPressedThisFrame",
                        BindingFlags.Public | BindingFlags.Instance);
                return leftPressed != null && (bool)leftPressed.GetValue(btn, null);
            }
            catch { return false; }
        }

        internal static void SetIme(bool on)
        {
            // New Input System's per-keyboard IME toggle — without it the
            // composition bar stays hidden for an unfocused game window.
            try { Input.imeCompositionMode = on ? IMECompositionMode.On : IMECompositionMode.Off; } catch { }
            Init();
            try
            {
                // Uses the same keyboard binding as Pressed; if none was found, this part does
                // nothing.
                object kb = current?.GetValue(null, null);
                MethodInfo m = kb?.GetType().GetMethod("SetIMEEnabled",
                    BindingFlags.Public | BindingFlags.Instance);
                if (m != null) m.Invoke(kb, new object[] { on });
            }
            catch { }
        }

        static readonly System.Collections.Generic.Dictionary<string, PropertyInfo> cache
            = new System.Collections.Generic.Dictionary<string, PropertyInfo>();

        internal static bool Pressed(string key)
        {
            Init();
            if (current == null || string.IsNullOrEmpty(key)) return false;
            try
            {
                object kb = current.GetValue(null, null);
                if (kb == null) return false;
                // Names are trimmed and lowercased before Key is appended, so " Space " becomes
                // spaceKey and "A" becomes aKey. A single digit gets a digit prefix, so "5"
                // becomes digit5Key. The property is looked up ignoring case, so "LeftShift"
                // finds leftShiftKey.
                string name = key.Trim().ToLowerInvariant();
                if (name.Length == 1 && char.IsDigit(name[0])) name = "digit" + name;
                name += "Key";
                // Misses are cached as null too, so an unknown key name logs its warning only
                // once.
                if (!cache.TryGetValue(name, out PropertyInfo prop))
                {
                    prop = keyboardType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    cache[name] = prop;
                    if (prop == null)
                        CozyPetPlugin.Log.LogWarning("[CozyPet] Unknown key name: " + key);
                }
                if (prop == null) return false;
                object keyCtrl = prop.GetValue(kb, null);
                if (keyCtrl == null) return false;
                // The pressed-this-frame property is resolved from the first key control and
                // reused for every key.
                if (pressedProp == null)
                    pressedProp = keyCtrl.GetType().GetProperty("wasPressedThisFrame",
                        BindingFlags.Public | BindingFlags.Instance);
                return pressedProp != null && (bool)pressedProp.GetValue(keyCtrl, null);
            }
            catch (System.Exception e)
            {
                // With current cleared and init already set, Pressed and the keyboard part of
                // SetIme stay off for the rest of the session.
                CozyPetPlugin.Log.LogWarning("[CozyPet] Key read failed: " + e.Message);
                current = null;          // don't retry a broken binding every frame
                return false;
            }
        }
    }
}
