using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    public class CustomLabel : Control
    {
        public int CaretX, CaretY, TabValue, Thickness;
        public Color BorderColor;
        public bool NoBorder;
        public CustomLabel() { }
        public CustomLabel(string text) { Text = text; }
        public int TextHeight() { throw new NotImplementedException(); }
    }
}
