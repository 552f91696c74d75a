/*
 * Full-screen splash form that draws a fixed emblem and a centred "Loading..." caption, then
 * closes itself after a set number of timer ticks. The constructor lays out four polygons around
 * one anchor point and starts a one-second timer. OnPaint redraws the emblem from those polygons.
 * Each tick advances a shared counter until the form closes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Forms;

namespace Custom
{
    public class Intro : Form
    {
        /// <summary>
        /// Static, so the count is shared by every Intro and is never reset; a later Intro starts
        /// from whatever an earlier one reached.
        /// </summary>
        public static int count = 0;

        /// <summary>
        /// With a 1000 ms interval, 30 ticks keep the splash up for about 30 seconds.
        /// </summary>
        private int loops = 30;
        private int delay = 1000;

        private int w = Screen.PrimaryScreen.Bounds.Width;
        private int h = Screen.PrimaryScreen.Bounds.Height;

        private System.Windows.Forms.Timer timer;

        private Pen pen;
        private Font font;
        private Brush brush;
        private Size msg;

        private Point[] poli1;
        private Point[] poli2;
        private Point[] poli3;
        private Point[] poli4;

        public Intro()
        {
            // Anchor for a 220 by 132 emblem. It is centred horizontally, and its middle sits on
            // the upper-quarter line; on a 240x320 screen, x = 120 - 110 = 10 and y = 80 - 66 =
            // 14.
            int x = (w / 2) - 110;
            int y = (h / 4) - 66;

            FullScreenForm(this);

            BackColor = Color.FromArgb(100, 150, 200);

            pen = new Pen(Color.Black, 2);
            font = new Font("Tahoma", 18, FontStyle.Bold | FontStyle.Italic);
            brush = new SolidBrush(Color.White);

            poli1 = new Point[7]{
                new Point(x+46, y),
                new Point(x+204, y),
                new Point(x+220, y+14),
                new Point(x+204, y+28),
                new Point(x+184, y+28),
                new Point(x+148, y+132),
                new Point(x, y+132)
            };

            poli2 = new Point[6]{ 
                new Point(x+80, y+10),
                new Point(x+100, y+10),
                new Point(x+92, y+28),
                new Point(x+150, y+28),
                new Point(x+124, y+104),
                new Point(x+48, y+104)
            };

            poli3 = new Point[6]{ 
                new Point(x+54, y+10),
                new Point(x+70, y+10),
                new Point(x+34, y+114),
                new Point(x+118, y+114),
                new Point(x+114, y+122),
                new Point(x+16, y+122)
            };

            poli4 = new Point[9]{ 
                new Point(x+112, y+10),
                new Point(x+200, y+10),
                new Point(x+206, y+14),
                new Point(x+200, y+18),
                new Point(x+176, y+18),
                new Point(x+140, y+122),
                new Point(x+130, y+122),
                new Point(x+166, y+18),
                new Point(x+108, y+18)
            };

            timer = new System.Windows.Forms.Timer();
            timer.Interval = delay;
            timer.Tick += new EventHandler(this.timer_Tick);
            timer.Enabled = true;
        }

        private void FullScreenForm(Form form)
        {
            form.Text = String.Empty;

            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ControlBox = false;

            form.FormBorderStyle = FormBorderStyle.None;
            form.WindowState = FormWindowState.Maximized;
            form.Menu = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                pen.Dispose();
                font.Dispose();
                brush.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The brush is swapped by disposing it and creating a new one for each fill colour.
            // The white brush created last stays in the field for the next paint and for Dispose.
            brush.Dispose();
            brush = new SolidBrush(Color.Teal);
            e.Graphics.FillPolygon(brush, poli1);
            e.Graphics.DrawPolygon(pen, poli1);

            brush.Dispose();
            brush = new SolidBrush(BackColor);
            e.Graphics.FillPolygon(brush, poli2);
            e.Graphics.DrawPolygon(pen, poli2);

            brush.Dispose();
            brush = new SolidBrush(Color.White);
            e.Graphics.FillPolygon(brush, poli3);
            e.Graphics.DrawPolygon(pen, poli3);

            // Reuses the white brush for both this polygon and the caption text.
            e.Graphics.FillPolygon(brush, poli4);
            e.Graphics.DrawPolygon(pen, poli4);

            pen.Width = 5;
            pen.Color = Color.White;
            // Width and height minus one keep the right and bottom edges of the border on screen.
            e.Graphics.DrawRectangle(pen, 0, 0, w - 1, h - 1);

            // Restores the pen to the constructor's settings so the next paint draws the outlines
            // the same way.
            pen.Width = 2;
            pen.Color = Color.Black;
            msg = e.Graphics.MeasureString("Loading...", font).ToSize();
            e.Graphics.DrawString("Loading...", font, brush, w/2 - msg.Width/2, h/2 - msg.Height/2);
        }

        private void timer_Tick(Object sender, EventArgs e)
        {
            count++;

            if (count >= loops)
            {
                // The timer is disabled first, so no further tick can reach Close once the limit
                // is hit.
                timer.Enabled = false;
                Close();
                Dispose(true);
            }

        }
    }
}
