using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    /// <summary>
    /// A label of several lines inside a border. The text starts at CaretX, CaretY; a '\t' moves
    /// on to the next stop, every TabValue px from CaretX.
    /// </summary>
    public class CustomLabel : Control
    {
        public int CaretX, CaretY, TabValue = 100, Thickness = 1;
        public Color BorderColor = Color.Black;
        public bool NoBorder;

        public CustomLabel() { }
        public CustomLabel(string text) { Text = text; }

        /// <summary>
        /// The height the text needs, from the top of the label.
        /// </summary>
        public int TextHeight()
        {
            return CaretY + Lines().Length * Font.Height;
        }

        private string[] Lines()
        {
            return Text.Replace("\r", "").Split('\n');
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            SolidBrush b = new SolidBrush(ForeColor);
            string[] lines = Lines();
            for (int i = 0; i < lines.Length; i++) {
                string[] parts = lines[i].Split('\t');
                float x = CaretX;
                for (int j = 0; j < parts.Length; j++) {
                    if (j > 0) x = CaretX + ((int)((x - CaretX) / TabValue) + 1) * TabValue;
                    g.DrawString(parts[j], Font, b, x, CaretY + i * Font.Height);
                    x += g.MeasureString(parts[j], Font).Width;
                }
            }
            b.Dispose();
            if (!NoBorder && Thickness > 0) {
                Pen p = new Pen(BorderColor, Thickness);
                // The pen is centred on its line, so the frame is drawn half a width inside.
                float d = Thickness / 2f;
                g.DrawRectangle(p, d, d, Width - Thickness, Height - Thickness);
                p.Dispose();
            }
        }
    }
}
