// Stand-in for Microsoft.WindowsCE.Forms (the phone's hardware keys and soft keyboard). A
// HardwareButton hands its phone key to its AssociatedControl as a KeyDown with the key's code when
// the desktop key F2 (ApplicationKey2) or F3 (ApplicationKey3) is pressed in the program's window.
// The InputPanel draws no keyboard: Enabled raises EnabledChanged, Bounds is the keyboard's area at
// the bottom of the screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public enum HardwareKeys { None = 0, ApplicationKey1 = 193, ApplicationKey2 = 194, ApplicationKey3 = 195, ApplicationKey4 = 196 }

    public class HardwareButton
    {
        public Control AssociatedControl { get; set; }
        public HardwareKeys HardwareKey { get; set; }

        private static List<HardwareButton> buttons;

        public HardwareButton()
        {
            if (buttons == null)
            {
                buttons = new List<HardwareButton>();
                Application.AddMessageFilter(new KeyFilter());
            }
            buttons.Add(this);
        }

        // Turns F2 and F3 pressed in any window of the program into the phone keys.
        private class KeyFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != 0x0100) return false; // WM_KEYDOWN
                Keys k = (Keys)(int)m.WParam & Keys.KeyCode;
                HardwareKeys hk = k == Keys.F2 ? HardwareKeys.ApplicationKey2 : k == Keys.F3 ? HardwareKeys.ApplicationKey3 : HardwareKeys.None;
                if (hk == HardwareKeys.None) return false;
                MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (HardwareButton b in buttons.ToArray())
                    if (b.HardwareKey == hk && b.AssociatedControl != null && !b.AssociatedControl.IsDisposed)
                        onKeyDown.Invoke(b.AssociatedControl, new object[] { new KeyEventArgs((Keys)hk) });
                return true;
            }
        }
    }

    public class InputPanel
    {
        public event EventHandler EnabledChanged;
        private bool enabled;
        public bool Enabled
        {
            get { return enabled; }
            set { if (enabled == value) return; enabled = value; if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty); }
        }
        // The phone's keyboard: the screen's width, 160 px high (VGA), at the bottom.
        public Rectangle Bounds
        {
            get
            {
                Rectangle s = Screen.PrimaryScreen.Bounds;
                return new Rectangle(s.Left, s.Bottom - 160, s.Width, 160);
            }
        }
    }
}
