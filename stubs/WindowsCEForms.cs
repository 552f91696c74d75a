// Stand-in for Microsoft.WindowsCE.Forms (the phone's hardware keys and soft keyboard). Skeleton.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public enum HardwareKeys { None = 0, ApplicationKey1 = 193, ApplicationKey2 = 194, ApplicationKey3 = 195, ApplicationKey4 = 196 }

    public class HardwareButton
    {
        public Control AssociatedControl { get; set; }
        public HardwareKeys HardwareKey { get; set; }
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
        public Rectangle Bounds { get { return Rectangle.Empty; } }
    }
}
