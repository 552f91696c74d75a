using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    /// <summary>
    /// A list of text rows, one child control per Add, so Controls[i] is row i. A tap on a row
    /// makes it the chosen one (Index) and raises ItemSelected, unless EnableSelection is off.
    /// With AutoHandleHeight the list grows with its rows; otherwise it keeps its size and
    /// scrolls.
    /// </summary>
    public class CustomList : UserControl
    {
        public event EventHandler ItemSelected;
        public int Index;
        public bool AutoHandleHeight = true, EnableSelection = true;
        private const int rowHeight = 48;

        public CustomList()
        {
            AutoScroll = true;
            BackColor = Color.White;
            Font = new Font("Tahoma", 12, FontStyle.Regular);
        }

        public void Add(string text)
        {
            CustomListItem row = new CustomListItem(text);
            int n = Controls.Count;
            row.Location = new Point(0, n * rowHeight + AutoScrollPosition.Y);
            row.Size = new Size(ClientSize.Width, rowHeight);
            row.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            row.Chosen = (n == Index);
            row.MouseDown += new MouseEventHandler(Row_MouseDown);
            Controls.Add(row);
            if (AutoHandleHeight) Height = (n + 1) * rowHeight;
        }

        public void Clear()
        {
            while (Controls.Count > 0) {
                Control c = Controls[0];
                Controls.Remove(c);
                c.Dispose();
            }
            Index = 0;
            if (AutoHandleHeight) Height = 0;
        }

        /// <summary>
        /// The chosen row, or null when the list is empty.
        /// </summary>
        public CustomListItem getFocusedItem()
        {
            if (Index < 0 || Index >= Controls.Count) return null;
            return (CustomListItem)Controls[Index];
        }

        private void Row_MouseDown(object sender, MouseEventArgs e)
        {
            if (!EnableSelection) return;
            Index = Controls.IndexOf((Control)sender);
            for (int i = 0; i < Controls.Count; i++) {
                ((CustomListItem)Controls[i]).Chosen = (i == Index);
            }
            ((Control)sender).Focus();
            if (ItemSelected != null) ItemSelected(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// One row of a CustomList; desc is its text.
    /// </summary>
    public class CustomListItem : Control
    {
        public string desc;
        private bool chosen;

        public CustomListItem(string text)
        {
            desc = text;
        }

        public bool Chosen
        {
            get { return chosen; }
            set { chosen = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(chosen ? Color.Lavender : Parent.BackColor);
            SolidBrush b = new SolidBrush(Color.Black);
            g.DrawString(desc, Parent.Font, b, 10, (Height - Parent.Font.Height) / 2);
            g.DrawLine(chosen ? Pens.Black : Pens.LightGray, 0, Height - 1, Width, Height - 1);
            b.Dispose();
        }
    }
}
