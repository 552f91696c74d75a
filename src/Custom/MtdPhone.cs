using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Custom
{
    /// <summary>
    /// The phone's system calls (coredll).
    /// </summary>
    public static partial class Mtd
    {
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Field order and sizes must match the native SIPINFO, because the struct is passed by
        /// reference to coredll.
        /// </summary>
        private struct SIPINFO
        {
            public int cbSize;
            public int fdwFlags;
            public RECT rcVisibleDesktop;
            public RECT rcSipRect;
            public int dwImDataSize;
            public IntPtr pvImData;
        }

        [DllImport("coredll")]
        private static extern bool SipGetInfo(ref SIPINFO si);
        [DllImport("coredll")]
        private static extern bool SipSetInfo(ref SIPINFO si);
        [DllImport("coredll", EntryPoint = "SipShowIM")]
        private static extern bool SipShowIMNative(int flags);
        [DllImport("coredll", EntryPoint = "PowerPolicyNotify")]
        private static extern bool PowerPolicyNotifyNative(int message, int data);
        [DllImport("coredll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetPowerRequirement(string device, int state, int flags, IntPtr system, int reserved);
        [DllImport("coredll")]
        private static extern int ReleasePowerRequirement(IntPtr handle);
        [DllImport("coredll", EntryPoint = "WindowFromPoint")]
        private static extern IntPtr WindowFromPointNative(Point p);
        [DllImport("coredll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
        private static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("coredll")]
        private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("coredll")]
        private static extern bool EnableWindow(IntPtr hwnd, bool enable);

        private const int D0 = 0;             // full power
        private const int POWER_NAME = 1;
        private const int POWER_FORCE = 0x1000;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Keeps the GPS device (GPD0:) at full power while the phone idles. The handle goes to
        /// KeepGpsAliveStop.
        /// </summary>
        public static IntPtr KeepGpsAliveStart()
        {
            // The returned handle is zero when no requirement was set.
            return SetPowerRequirement("GPD0:", D0, POWER_NAME | POWER_FORCE, IntPtr.Zero, 0);
        }

        public static void KeepGpsAliveStop(IntPtr handle)
        {
            // A zero handle holds no requirement, so there is nothing to release.
            if (handle != IntPtr.Zero) ReleasePowerRequirement(handle);
        }

        public static void PowerPolicyNotify(int message, bool on)
        {
            PowerPolicyNotifyNative(message, on ? 1 : 0);
        }

        public static Rectangle GetSipBounds()
        {
            SIPINFO si = new SIPINFO();
            // cbSize tells SipGetInfo how large the structure is, so it is set before the call. If
            // the call fails, the rectangle stays all zeros.
            si.cbSize = Marshal.SizeOf(si);
            SipGetInfo(ref si);
            return Rectangle.FromLTRB(si.rcSipRect.Left, si.rcSipRect.Top, si.rcSipRect.Right, si.rcSipRect.Bottom);
        }

        public static void SetSipBounds(Rectangle r)
        {
            SIPINFO si = new SIPINFO();
            si.cbSize = Marshal.SizeOf(si);
            // The info is read first so SipSetInfo gets back the current flags and visible
            // desktop. Only the keyboard rectangle changes.
            SipGetInfo(ref si);
            si.rcSipRect.Left = r.Left;
            si.rcSipRect.Top = r.Top;
            si.rcSipRect.Right = r.Right;
            si.rcSipRect.Bottom = r.Bottom;
            SipSetInfo(ref si);
        }

        /// <summary>
        /// Moves the keyboard so its top edge is at 'top', keeping its size.
        /// </summary>
        public static void MoveSip(int top)
        {
            Rectangle r = GetSipBounds();
            // Setting Y keeps Height, so the bottom moves with the top. A keyboard 188 tall moved
            // to 300 ends at 488.
            r.Y = top;
            SetSipBounds(r);
        }

        /// <summary>
        /// Hides the keyboard button of the phone's menu bar.
        /// </summary>
        public static void HideSipIcon()
        {
            IntPtr hwnd = FindWindow("MS_SIPBUTTON", null);
            // When no window of that class exists, nothing is hidden.
            if (hwnd != IntPtr.Zero) ShowWindow(hwnd, SW_HIDE);
        }

        public static IntPtr WindowFromPoint(Point p)
        {
            return WindowFromPointNative(p);
        }

        public static void MoveKeyboard(int top)
        {
            MoveSip(top);
        }

        /// <summary>
        /// 1 shows the keyboard, 0 hides it.
        /// </summary>
        public static void SipShowIM(int mode)
        {
            SipShowIMNative(mode);
        }

        public static void HideKeyboardIcon()
        {
            HideSipIcon();
        }

        /// <summary>
        /// Shows and enables the phone's task bar, or hides and disables it.
        /// </summary>
        public static void EnableTaskBar(bool enable)
        {
            IntPtr hwnd = FindWindow("HHTaskBar", null);
            // When no window of class HHTaskBar exists, nothing changes.
            if (hwnd == IntPtr.Zero) return;
            ShowWindow(hwnd, enable ? SW_SHOW : SW_HIDE);
            EnableWindow(hwnd, enable);
        }
    }
}
