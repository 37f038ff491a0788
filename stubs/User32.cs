// Stand-in for the low-level hooks of Windows' user32.dll, which Linux lacks. Hooks are kept in
// a chain as Windows keeps them; the host injects input through keybd_event and mouse_event, and
// each installed hook of its kind gets the message and the struct that Windows would give.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public static class User32 {
    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT {
        public uint vkCode, scanCode, flags, time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT {
        public int ptX, ptY;
        public uint mouseData, flags, time;
        public UIntPtr dwExtraInfo;
    }

    const int WH_KEYBOARD_LL = 13;
    const int WH_MOUSE_LL = 14;
    // Newest first: Windows calls the last installed hook first.
    static readonly List<(int idHook, IntPtr hhk, HookProc lpfn)> _hooks = new List<(int, IntPtr, HookProc)>();
    static int _lastHandle;
    // MOUSEEVENTF_ button flags and the messages they give, in the order Windows sends them.
    static readonly (uint flag, int message)[] _mouseMessages = {
        (0x0002, 0x201), (0x0004, 0x202), (0x0008, 0x204), (0x0010, 0x205),
        (0x0020, 0x207), (0x0040, 0x208), (0x0080, 0x20B), (0x0100, 0x20C)
    };

    public static IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId) {
        var hhk = new IntPtr(++_lastHandle);
        _hooks.Insert(0, (idHook, hhk, lpfn));
        return hhk;
    }

    public static bool UnhookWindowsHookEx(IntPtr hhk) {
        return _hooks.RemoveAll(h => h.hhk == hhk) > 0;
    }

    public static IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam) {
        int index = _hooks.FindIndex(h => h.hhk == hhk);
        return index < 0 ? IntPtr.Zero : func_callFrom(index + 1, _hooks[index].idHook, nCode, wParam, lParam);
    }

    public static void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo) {
        bool up = (dwFlags & 0x2) != 0;
        // Alt comes as a system key: WM_SYSKEYDOWN / WM_SYSKEYUP instead of WM_KEYDOWN / WM_KEYUP.
        bool alt = bVk == 0x12 || bVk == 0xA4 || bVk == 0xA5;
        int message = (up ? 0x101 : 0x100) + (alt ? 4 : 0);
        // LLKHF_EXTENDED from KEYEVENTF_EXTENDEDKEY, LLKHF_INJECTED, and LLKHF_UP on release.
        uint flags = (dwFlags & 0x1) | 0x10 | (up ? 0x80u : 0u);
        func_send(WH_KEYBOARD_LL, message, new KBDLLHOOKSTRUCT { vkCode = bVk, scanCode = bScan, flags = flags, time = (uint)Environment.TickCount, dwExtraInfo = dwExtraInfo });
    }

    public static void mouse_event(uint dwFlags, int dx, int dy, uint dwData, UIntPtr dwExtraInfo) {
        foreach (var (flag, message) in _mouseMessages) {
            if ((dwFlags & flag) != 0) {
                // An X button names XBUTTON1 or XBUTTON2 in mouseData's high word; flags is LLMHF_INJECTED.
                uint mouseData = flag >= 0x0080 ? dwData << 16 : 0;
                func_send(WH_MOUSE_LL, message, new MSLLHOOKSTRUCT { mouseData = mouseData, flags = 1, time = (uint)Environment.TickCount, dwExtraInfo = dwExtraInfo });
            }
        }
    }

    static IntPtr func_callFrom(int start, int idHook, int nCode, IntPtr wParam, IntPtr lParam) {
        int index = _hooks.FindIndex(start, h => h.idHook == idHook);
        return index < 0 ? IntPtr.Zero : _hooks[index].lpfn(nCode, wParam, lParam);
    }

    static void func_send<T>(int idHook, int message, T data) where T : struct {
        IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try {
            Marshal.StructureToPtr(data, lParam, false);
            func_callFrom(0, idHook, 0, (IntPtr)message, lParam);
        } finally {
            Marshal.FreeHGlobal(lParam);
        }
    }
}
