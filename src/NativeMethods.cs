/*
 * Declares the Win32 imports used for a low-level keyboard hook and for window title bar styling,
 * plus a helper that applies the dark caption to a window.
 */
using System;
using System.Runtime.InteropServices;
namespace CountyControl;

static class NativeMethods
{
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;

    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced for as long as the hook is
    /// installed, or the garbage collector can free it while native code still calls it.
    /// </summary>
    public delegate IntPtr LowLevelProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        /// <summary>
        /// Field order and types must match the native hook record that lParam points to.
        /// </summary>
        public uint vkCode, scanCode, flags, time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32")]
    public static extern short GetAsyncKeyState(int vKey);
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    // Dark title bar — DWMWA_USE_IMMERSIVE_DARK_MODE, and caption colour when supported.
    public static void DarkTitle(IntPtr handle)
    {
        int on = 1;
        // Return values are ignored, so where an attribute is unsupported the default title bar
        // simply stays.
        DwmSetWindowAttribute(handle, 20, ref on, 4);
        // Bg is RGB 11,11,12, and DWM reads 0x00BBGGRR, so blue 0x0C leads and gives 0x0C0B0B.
        int caption = 0x0C0B0B;  // BGR: bg
        DwmSetWindowAttribute(handle, 35, ref caption, 4);
    }
}
