using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    /// <summary>
    /// A drop-down list of choices, as tall as its items. SetIndex marks the current choice; a
    /// tap on an item makes it the choice (Index) and raises GotSelection.
    /// </summary>
    public class CustomMenu : Control
    {
        public event EventHandler GotSelection;
        public int Index;
        private string[] items = new string[0];

        private int ItemHeight
        {
            get { return Font.Height + 12; }
        }

        public void Add(string[] items)
        {
            this.items = items;
            // Two extra pixels hold the one-pixel border above the first item and below the last.
            // With an ItemHeight of 25, three items give a height of 77.
            Height = items.Length * ItemHeight + 2;
            Invalidate();
        }

        public void SetIndex(int index)
        {
            Index = index;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.White);
            SolidBrush b = new SolidBrush(Color.Black);
            for (int i = 0; i < items.Length; i++) {
                int y = 1 + i * ItemHeight;
                if (i == Index) g.FillRectangle(Brushes.Lavender, 1, y, Width - 2, ItemHeight);
                g.DrawString(items[i], Font, b, 6, y + 6);
            }
            g.DrawRectangle(Pens.Black, 0, 0, Width - 1, Height - 1);
            b.Dispose();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Subtracting 1 skips the top border. C# division truncates toward zero, so a tap at y
            // 0 still maps to item 0.
            int i = (e.Y - 1) / ItemHeight;
            if (i < 0 || i >= items.Length) return;
            SetIndex(i);
            // Refresh paints at once, so the new highlight is on screen before the GotSelection
            // handlers run.
            Refresh();
            if (GotSelection != null) GotSelection(this, EventArgs.Empty);
        }
    }
}
