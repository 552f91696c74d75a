using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    public class CustomMenu : Control
    {
        public event EventHandler GotSelection;
        public int Index;
        public void Add(string[] items) { throw new NotImplementedException(); }
        public void SetIndex(int index) { throw new NotImplementedException(); }
    }
}
