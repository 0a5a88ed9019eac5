/*
 * Reads keyboard keys and mouse buttons through Unity's newer Input System by reflection when its
 * types can be found, and through the legacy Input class otherwise. The first GetKey or GetKeyDown
 * call runs Probe once. Probe looks up the keyboard, mouse and button-control types and their
 * members, and sets newInputOk only if the current-keyboard property, the keyboard indexer and
 * both button properties were found. After that, each read maps the KeyCode to a button control
 * through ControlOf, which caches a mouse-button property or a Key value for each KeyCode, and
 * then reads isPressed or wasPressedThisFrame from that control. Any failure on the way reads as
 * false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FateBound
{
    internal static class SafeInput
    {
        /// <summary>
        /// Set before any lookup, so the probe runs once only; a probe that throws or finds nothing
        /// is not tried again.
        /// </summary>
        private static bool probed;
        private static bool newInputOk;

        private static Type tKeyEnum, tButtonControl;
        private static PropertyInfo piKbCurrent, piMsCurrent;
        private static MethodInfo miKbIndexer;
        private static PropertyInfo piWasPressed, piIsPressed;
        private static PropertyInfo piLeft, piRight, piMiddle;
        private static readonly Dictionary<KeyCode, object> keyCache = new Dictionary<KeyCode, object>();

        private static readonly Dictionary<KeyCode, PropertyInfo> mouseCache =
            new Dictionary<KeyCode, PropertyInfo>();

        private static void Probe()
        {
            if (probed) return;
            probed = true;
            try
            {
                tKeyEnum = FindType("UnityEngine.InputSystem.Key");
                Type tKeyboard = FindType("UnityEngine.InputSystem.Keyboard");
                Type tMouse = FindType("UnityEngine.InputSystem.Mouse");
                tButtonControl = FindType("UnityEngine.InputSystem.Controls.ButtonControl");
                // If any of the four types is missing, newInputOk stays false, so every read goes
                // to the legacy Input.
                if (tKeyEnum == null || tKeyboard == null || tMouse == null || tButtonControl == null)
                {
                    Debug.LogWarning("[命运绑定] 没找到新版 Input System，按键退回旧版 Input 兜底");
                    return;
                }

                piKbCurrent = tKeyboard.GetProperty("current", BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic);
                piMsCurrent = tMouse.GetProperty("current", BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic);
                PropertyInfo idx = tKeyboard.GetProperty("Item",
                    BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic);
                miKbIndexer = idx != null ? idx.GetGetMethod(true) : null;
                piWasPressed = tButtonControl.GetProperty("wasPressedThisFrame",
                    BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic);
                piIsPressed = tButtonControl.GetProperty("isPressed",
                    BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic);
                piLeft = tMouse.GetProperty("leftButton", BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);
                piRight = tMouse.GetProperty("rightButton", BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);
                piMiddle = tMouse.GetProperty("middleButton", BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);

                // The mouse properties are not required here. If one of them is null, its KeyCode
                // falls through to the lookup by name in the Key enum.
                newInputOk = piKbCurrent != null && miKbIndexer != null
                    && piWasPressed != null && piIsPressed != null;
                Debug.Log($"[命运绑定] 按键读取方式：{Status}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[命运绑定] 探测新版 Input System 失败，退回旧版兜底：{e.Message}");
            }
        }

        private static Type FindType(string fullName)
        {
            try
            {
                // The assembly-qualified name is tried first. If that fails, every loaded assembly
                // is searched, whatever its name.
                Type t = Type.GetType(fullName + ", Unity.InputSystem");
                if (t != null) return t;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        public static bool GetKey(KeyCode code)
        {
            if (code == KeyCode.None) return false;
            Probe();
            if (newInputOk)
            {
                object control = ControlOf(code);
                if (control == null) return false;
                // GetKey reads isPressed, which is true while the key is held. GetKeyDown reads
                // wasPressedThisFrame instead. A null control, or a read that throws, gives false
                // and does not fall back to the legacy Input.
                try { return (bool)piIsPressed.GetValue(control); }
                catch { return false; }
            }
            try { return Input.GetKey(code); }
            catch { }
            return false;
        }

        public static bool GetKeyDown(KeyCode code)
        {
            if (code == KeyCode.None) return false;
            Probe();
            if (newInputOk)
            {
                object control = ControlOf(code);
                if (control == null) return false;
                try { return (bool)piWasPressed.GetValue(control); }
                catch { return false; }
            }
            try { return Input.GetKeyDown(code); }
            catch { }
            return false;
        }

        private static object ControlOf(KeyCode code)
        {
            try
            {
                PropertyInfo btn;
                if (!mouseCache.TryGetValue(code, out btn))
                {
                    switch (code)
                    {
                        case KeyCode.Mouse0: btn = piLeft; break;
                        case KeyCode.Mouse1: btn = piRight; break;
                        case KeyCode.Mouse2: btn = piMiddle; break;
                        default: btn = null; break;
                    }
                    // A null result is cached too, so a code that is not a mouse button skips the
                    // switch on later calls.
                    mouseCache[code] = btn;
                }
                if (btn != null)
                {
                    object mouse = piMsCurrent != null ? piMsCurrent.GetValue(null) : null;
                    return mouse == null ? null : btn.GetValue(mouse);
                }

                object keyEnum;
                if (!keyCache.TryGetValue(code, out keyEnum))
                {
                    keyEnum = null;
                    try
                    {
                        // The match is by exact name. A KeyCode with no Key member of the same
                        // name caches null and always reads as not pressed.
                        string name = code.ToString();
                        if (Enum.IsDefined(tKeyEnum, name))
                            keyEnum = Enum.Parse(tKeyEnum, name);
                    }
                    catch { }
                    keyCache[code] = keyEnum;
                }
                if (keyEnum == null) return null;

                // The current keyboard is read on every call and is not cached. If there is no
                // keyboard, the key reads as not pressed.
                object kb = piKbCurrent.GetValue(null);
                if (kb == null) return null;
                return miKbIndexer.Invoke(kb, new object[] { keyEnum });
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Until the first read runs Probe, newInputOk is still false, so this reports the legacy
        /// fallback.
        /// </summary>
        public static string Status => newInputOk ? "新版 Input System" : "旧版 Input 兜底";
    }
}
