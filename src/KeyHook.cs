using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace CountyControl;

/// <summary>
/// Global low-level keyboard hook: raises Key for every press and release, wherever the focus is,
/// and always passes the key on to the next hook, so the game still gets it.
/// </summary>
sealed class KeyHook : IDisposable
{
    public event Action<Keys, bool>? Key;
    /// <summary>
    /// False when Windows refused the hook; the keys then work inside the app's windows only.
    /// </summary>
    public bool Active => hook != IntPtr.Zero;

    // The delegate is kept in a field for as long as the hook is set, so the collector never
    // frees what Windows still calls.
    readonly NativeMethods.LowLevelProc proc;
    readonly HashSet<uint> held = new();
    IntPtr hook;

    public KeyHook()
    {
        proc = OnHook;
        hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, proc, NativeMethods.GetModuleHandle(null!), 0);
    }

    IntPtr OnHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var vk = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam).vkCode;
            int msg = (int)wParam;
            // A held key repeats its down message; only the first down and the up are reported.
            if (msg is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN)
            {
                if (held.Add(vk)) Key?.Invoke((Keys)vk, true);
            }
            else if ((msg is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP) && held.Remove(vk))
                Key?.Invoke((Keys)vk, false);
        }
        return NativeMethods.CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (hook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }
}
