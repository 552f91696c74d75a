using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    public class OSMapPicker : UserControl
    {
        public event EventHandler KeyboardReset;
        public TextBox tbMapW = new TextBox(), tbMapN = new TextBox(), tbMapE = new TextBox(), tbMapS = new TextBox(), tbName = new TextBox();
    }
}
