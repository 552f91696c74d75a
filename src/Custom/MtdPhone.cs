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
        public static IntPtr KeepGpsAliveStart() { throw new NotImplementedException(); }
        public static void KeepGpsAliveStop(IntPtr handle) { throw new NotImplementedException(); }
        public static void PowerPolicyNotify(int message, bool on) { throw new NotImplementedException(); }
        public static Rectangle GetSipBounds() { throw new NotImplementedException(); }
        public static void SetSipBounds(Rectangle r) { throw new NotImplementedException(); }
        public static void MoveSip(int top) { throw new NotImplementedException(); }
        public static void HideSipIcon() { throw new NotImplementedException(); }
        public static IntPtr WindowFromPoint(Point p) { throw new NotImplementedException(); }
        public static void MoveKeyboard(int top) { throw new NotImplementedException(); }
        public static void SipShowIM(int mode) { throw new NotImplementedException(); }
        public static void HideKeyboardIcon() { throw new NotImplementedException(); }
        public static void EnableTaskBar(bool enable) { throw new NotImplementedException(); }
    }
}
