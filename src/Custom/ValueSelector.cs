/*
 * Lets the user step through a fixed list of values with on-screen minus and plus buttons or the
 * Left and Right keys, showing a description and a shortened path beside them. The list comes from
 * Values through Mtd.tokens with '|'. Index tracks the current value and is clamped at both ends
 * without wrapping. Every part of the box and its hit zones is offset by r.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    public class ValueSelector : UserControl
    {
        public string Value;
        public int Index = 0;
        /// <summary>
        /// Horizontal offset of the value box and its hit zones; the default of 80 puts the minus
        /// zone at x 181 to 209 and the plus zone at 301 to 329.
        /// </summary>
        public int r = 80;
        private string desc;
        private string path;
        private string[] tokens;

        public ValueSelector(string Description,string ValuePath, string Values, string StartValue)
        {
            Value = StartValue;
            desc = Description;
            path = ValuePath;
            tokens = Mtd.tokens(Values, '|');
            Index = Mtd.findItem(Value, tokens);
            // An unknown StartValue starts from the middle, e.g. 5 values give index 2, while
            // Value keeps StartValue until the first step.
            if (Index == -1) Index = tokens.Length / 2;
            Size = new Size(480, 58);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Pen bpen = new Pen(Color.Black, 2);
            SolidBrush xbrush = new SolidBrush(Color.Red);
            using (Font f = new Font("Tahoma",8, FontStyle.Bold)) g.DrawString(desc, f, xbrush, 5, 8);
            xbrush.Color = Color.Black;
            // Long paths keep their first folder and as many trailing parts as fit in 18
            // characters, e.g. "Storage\Projects\Survey\Points\file.csv" becomes
            // "Storage\...\Points\file.csv"; a longer last part stays whole. The shortened form is
            // stored back into path.
            if (path.Length > 25 && path.Contains('\\'))
            {
                // Storing the result keeps it stable: the shortened form of the example, 27
                // characters, shortens again to itself on the next paint.
                string prefix = path.Substring(0, path.IndexOf('\\'));
                while (path.Length > 18 && path.Contains('\\'))
                    path = path.Substring(path.IndexOf('\\') + 1);
                path = prefix + "\\...\\" + path;
            }
            using (Font f = new Font("Tahoma", 7, FontStyle.Bold)) g.DrawString(path, f, xbrush, 5, 32);
            // A 150 by 30 box at r + 100 with blue squares at each end; the lines draw a minus on
            // the left and a plus on the right, and the value shows between them.
            g.DrawRectangle(bpen, r + 100, 16, 150, 30);
            xbrush.Color = Color.FromArgb(75, 145, 195);
            g.FillRectangle(xbrush, r + 101, 16, 30, 28);
            g.FillRectangle(xbrush, r + 220, 16, 29, 28);
            xbrush.Color = Color.White;
            g.FillRectangle(xbrush, r + 132, 19, 87, 28);
            g.DrawLine(bpen, r + 110, 30, r + 121, 30);
            g.DrawLine(bpen, r + 229, 30, r + 240, 30);
            g.DrawLine(bpen, r + 235, 25, r + 235, 35);
            xbrush.Color = Color.Black;
            using (Font f = new Font("Tahoma", 8, FontStyle.Regular)) g.DrawString(Value, f, xbrush, r + 140, 20);
            xbrush.Dispose();
            bpen.Dispose();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            this.BackColor = Color.FromArgb(225, 245, 255);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            this.BackColor = SystemColors.Control;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) ValueDown();
            else if (e.KeyCode == Keys.Right) ValueUp();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taps count only strictly inside the end squares and between y 23 and 49.
            if (e.X > r + 100 && e.X < r + 130)
            {
                if (e.Y > 22 && e.Y < 50)
                    ValueDown();
            }
            if (e.X > r + 220 && e.X < r + 250)
            {
                if (e.Y > 22 && e.Y < 50)
                    ValueUp();
            }
        }

        private void ValueDown()
        {
            if (Index == 0) return;
            Index--;
            Value = tokens[Index];
            Refresh();
        }

        private void ValueUp()
        {
            if (Index == tokens.Length - 1) return;
            Index++;
            Value = tokens[Index];
            Refresh();
        }
    }
}
