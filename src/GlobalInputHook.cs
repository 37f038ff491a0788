using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using static User32;

namespace SPARTA.Controllers {
    /// <summary>
    /// Windows' low-level keyboard and mouse hooks, which see input while the window has no
    /// focus. The hook callbacks only queue; ProcessEvents raises the events on the main thread.
    /// </summary>
    public static class GlobalInputHook {
        public static Action<KeyCode> OnGlobalKeyDown;
        public static Action<KeyCode> OnGlobalKeyUp;

        const int WH_KEYBOARD_LL = 13;
        const int WH_MOUSE_LL = 14;
        const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;
        const int WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C;

        // Held in fields so that the delegates live as long as Windows may call them.
        static readonly HookProc _keyboardProc = KeyboardHookCallback;
        static readonly HookProc _mouseProc = MouseHookCallback;
        static IntPtr _keyboardHook = IntPtr.Zero;
        static IntPtr _mouseHook = IntPtr.Zero;
        static readonly ConcurrentQueue<(KeyCode key, bool down)> _events = new ConcurrentQueue<(KeyCode, bool)>();

        static readonly Dictionary<int, KeyCode> VirtualKeys = new Dictionary<int, KeyCode> {
            { 0x08, KeyCode.Backspace }, { 0x09, KeyCode.Tab }, { 0x0D, KeyCode.Return }, { 0x13, KeyCode.Pause },
            { 0x14, KeyCode.CapsLock }, { 0x1B, KeyCode.Escape }, { 0x20, KeyCode.Space },
            { 0x21, KeyCode.PageUp }, { 0x22, KeyCode.PageDown }, { 0x23, KeyCode.End }, { 0x24, KeyCode.Home },
            { 0x25, KeyCode.LeftArrow }, { 0x26, KeyCode.UpArrow }, { 0x27, KeyCode.RightArrow }, { 0x28, KeyCode.DownArrow },
            { 0x2C, KeyCode.Print }, { 0x2D, KeyCode.Insert }, { 0x2E, KeyCode.Delete },
            { 0x5B, KeyCode.LeftWindows }, { 0x5C, KeyCode.RightWindows }, { 0x5D, KeyCode.Menu },
            { 0x6A, KeyCode.KeypadMultiply }, { 0x6B, KeyCode.KeypadPlus }, { 0x6D, KeyCode.KeypadMinus },
            { 0x6E, KeyCode.KeypadPeriod }, { 0x6F, KeyCode.KeypadDivide },
            { 0x90, KeyCode.Numlock }, { 0x91, KeyCode.ScrollLock },
            { 0xA0, KeyCode.LeftShift }, { 0xA1, KeyCode.RightShift }, { 0xA2, KeyCode.LeftControl },
            { 0xA3, KeyCode.RightControl }, { 0xA4, KeyCode.LeftAlt }, { 0xA5, KeyCode.RightAlt },
            { 0xBA, KeyCode.Semicolon }, { 0xBB, KeyCode.Equals }, { 0xBC, KeyCode.Comma }, { 0xBD, KeyCode.Minus },
            { 0xBE, KeyCode.Period }, { 0xBF, KeyCode.Slash }, { 0xC0, KeyCode.BackQuote },
            { 0xDB, KeyCode.LeftBracket }, { 0xDC, KeyCode.Backslash }, { 0xDD, KeyCode.RightBracket }, { 0xDE, KeyCode.Quote }
        };

        public static void StartHook() {
            if (_keyboardHook == IntPtr.Zero) {
                _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, IntPtr.Zero, 0);
            }
        }

        public static void StopHook() {
            if (_keyboardHook != IntPtr.Zero) {
                UnhookWindowsHookEx(_keyboardHook);
                _keyboardHook = IntPtr.Zero;
            }
        }

        public static void StartMouseHook() {
            if (_mouseHook == IntPtr.Zero) {
                _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, IntPtr.Zero, 0);
            }
        }

        public static void StopMouseHook() {
            if (_mouseHook != IntPtr.Zero) {
                UnhookWindowsHookEx(_mouseHook);
                _mouseHook = IntPtr.Zero;
            }
        }

        public static bool IsHookActive() {
            return _keyboardHook != IntPtr.Zero;
        }

        public static bool IsMouseHookActive() {
            return _mouseHook != IntPtr.Zero;
        }

        public static void ProcessEvents() {
            while (_events.TryDequeue(out var e)) {
                if (e.down) {
                    OnGlobalKeyDown?.Invoke(e.key);
                } else {
                    OnGlobalKeyUp?.Invoke(e.key);
                }
            }
        }

        /// <summary>
        /// Windows' virtual-key code to Unity's KeyCode; KeyCode.None for a key Unity has no code for.
        /// </summary>
        public static KeyCode VirtualKeyToKeyCode(int vkCode) {
            if (vkCode >= 0x41 && vkCode <= 0x5A) {
                return KeyCode.A + (vkCode - 0x41);
            }
            if (vkCode >= 0x30 && vkCode <= 0x39) {
                return KeyCode.Alpha0 + (vkCode - 0x30);
            }
            if (vkCode >= 0x60 && vkCode <= 0x69) {
                return KeyCode.Keypad0 + (vkCode - 0x60);
            }
            if (vkCode >= 0x70 && vkCode <= 0x7E) {
                return KeyCode.F1 + (vkCode - 0x70);
            }
            return VirtualKeys.TryGetValue(vkCode, out KeyCode key) ? key : KeyCode.None;
        }

        static IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
            if (nCode >= 0) {
                var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                KeyCode key = VirtualKeyToKeyCode((int)data.vkCode);
                int message = (int)wParam;
                if (key != KeyCode.None && (message == WM_KEYDOWN || message == WM_SYSKEYDOWN || message == WM_KEYUP || message == WM_SYSKEYUP)) {
                    _events.Enqueue((key, message == WM_KEYDOWN || message == WM_SYSKEYDOWN));
                }
            }
            return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }

        static IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
            if (nCode >= 0) {
                var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                int message = (int)wParam;
                // Left, right and middle are Mouse0 to Mouse2; XBUTTON1 and XBUTTON2 (mouseData's
                // high word) are Mouse3 and Mouse4.
                int button = message switch {
                    WM_LBUTTONDOWN or WM_LBUTTONUP => 0,
                    WM_RBUTTONDOWN or WM_RBUTTONUP => 1,
                    WM_MBUTTONDOWN or WM_MBUTTONUP => 2,
                    WM_XBUTTONDOWN or WM_XBUTTONUP => 2 + (int)(data.mouseData >> 16),
                    _ => -1
                };
                if (button >= 0) {
                    bool down = message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN || message == WM_MBUTTONDOWN || message == WM_XBUTTONDOWN;
                    _events.Enqueue((KeyCode.Mouse0 + button, down));
                }
            }
            return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }
    }
}
