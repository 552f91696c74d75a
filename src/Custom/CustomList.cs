using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    public class CustomList : UserControl
    {
        public event EventHandler ItemSelected;
        public int Index;
        public bool AutoHandleHeight, EnableSelection;
        public void Add(string text) { throw new NotImplementedException(); }
        public new void Clear() { throw new NotImplementedException(); }
        public CustomListItem getFocusedItem() { throw new NotImplementedException(); }
    }

    public class CustomListItem : Control
    {
        public string desc;
    }
}
