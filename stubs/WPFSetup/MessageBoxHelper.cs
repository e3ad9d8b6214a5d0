// Stand-in for WPFSetup.Util (not served here): centres the next MessageBox of this thread over
// a window, through a one-shot Win32 CBT hook that moves the box when it is activated.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WPFSetup.Util
{
    public static class MessageBoxHelper
    {
        private const int WH_CBT = 5;
        private const int HCBT_ACTIVATE = 5;

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, int dwThreadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        [DllImport("kernel32.dll")] private static extern int GetCurrentThreadId();

        private static IntPtr _hook;
        private static IntPtr _owner;
        private static HookProc _hookProc;

        public static void PrepToCenterMessageBoxOnForm(Window window)
        {
            if (window == null || _hook != IntPtr.Zero) return;
            _owner = new WindowInteropHelper(window).Handle;
            _hookProc = CenterOnActivate;
            _hook = SetWindowsHookEx(WH_CBT, _hookProc, IntPtr.Zero, GetCurrentThreadId());
        }

        private static IntPtr CenterOnActivate(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode != HCBT_ACTIVATE) return CallNextHookEx(_hook, nCode, wParam, lParam);

            if (GetWindowRect(wParam, out RECT box) && GetWindowRect(_owner, out RECT owner))
            {
                int width = box.Right - box.Left, height = box.Bottom - box.Top;
                MoveWindow(wParam, owner.Left + (owner.Right - owner.Left - width) / 2,
                    owner.Top + (owner.Bottom - owner.Top - height) / 2, width, height, false);
            }
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            return IntPtr.Zero;
        }
    }
}
