using System;
using System.Windows.Forms;
using System.Drawing;
using LiteTrack.Properties;

namespace Custom
{
    /// <summary>
    ///  floating pop-up windows
    /// </summary>
    public class ItemWindow : PictureBox
    {
        private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

        public int iIndex = 0; //different drawing behaviour with the same item: 0 compass, 1 clock, 2 weather, 3 track monitor

        public string wLocation;

        double NeedleHead; //heading of compass needle, passed in as argument when posting compass

        int mX = -1, mY = -1; //Horizontal movement logging for dragging pop-up windows

        Pen pen = new Pen(Color.Black);
        Brush brush = new SolidBrush(Color.Red);
        Font font = new Font("", 7.0f, FontStyle.Bold);

        Timer timer;

        public ItemWindow()
        {
            this.Size = new System.Drawing.Size(240, 240);

            this.Image = (Bitmap)resources.GetObject("ImaCompass");

            this.Visible = false;

            wLocation = "";

            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += new EventHandler(timer_Tick);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            //used to draw rectangle around pop-up window
            e.Graphics.DrawRectangle(pen, 0, 0, 239, 239);

            // Index 3 draws nothing extra here; the track monitor page shows only whatever bitmap
            // is in Image.
            if (iIndex == 0) Mtd.DrawCompassNeedle(NeedleHead, e.Graphics, 0, 0);

            else if (iIndex == 1) Mtd.DrawClockHands(e.Graphics, 0, 0);

            else if (iIndex == 2) Mtd.DrawWeatherForecast(wLocation, e.Graphics, 0, 0);
        }

        /// <summary>
        /// The press position is the reference point that a swipe must move at least 60 px away
        /// from.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            mX = e.X;
            mY = e.Y;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            //skip if there was no mouse down
            if (mX == -1) return;

            //skip if the move is less than 60 px
            if (e.X < mX + 60 && e.X > mX - 60) return;

            //e.x > mX, drag right, go to the next window
            if (e.X > mX) iIndex++;
            else iIndex--;

            //looped array index
            if (iIndex > 3) iIndex = 0;
            else if (iIndex < 0) iIndex = 3;

            //reset
            mX = mY = -1;

            // Open reloads the image and timer for the new page and keeps the window shown.
            this.Open();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            this.Refresh();
        }

        public void Switch() //turns the pop up window on or off
        {
            if (this.Visible) Close();
            else Open();
        }

        public void Open()
        {
            if (iIndex == 0)
            {
                timer.Enabled = false;
                // Pages 0 and 1 dispose the current Image, even one passed in through
                // UpdateMonitor, before loading a fresh resource.
                this.Image.Dispose();
                this.Image = (Bitmap)resources.GetObject("ImaCompass");
            }
            else if (iIndex == 1)
            {
                this.Image.Dispose();
                this.Image = (Bitmap)resources.GetObject("ImaWatch");

                timer.Interval = 1000;
                timer.Enabled = true;
            }
            else if (iIndex == 2)
            {
                // Pages 2 and 3 draw over the current Image instead of replacing it, so they reuse
                // whatever bitmap was last set.
                Graphics G = Graphics.FromImage(this.Image);
                G.Clear(Color.White);
                Bitmap weather = (Bitmap)resources.GetObject("ImaWeather");
                G.DrawImage(weather, 41, 25);
                weather.Dispose();
                G.Dispose();

                // 120000 ms is two minutes between redraws.
                timer.Interval = 120000; //this is to update the ambient temperature
                timer.Enabled = true;
            }
            else if (iIndex == 3)
            {
                timer.Enabled = false;

                Graphics G = Graphics.FromImage(this.Image);
                G.Clear(Color.White);
                G.DrawString("     Track Monitor:\nNo track in progress", font, brush, 25, 95);
                G.Dispose();
            }

            this.Refresh();

            this.Visible = true;
            this.BringToFront();
        }

        public void Close()
        {
            // Stopping the timer keeps clock and weather ticks from refreshing a hidden window.
            this.timer.Enabled = this.Visible = false;
        }

        /// <summary>
        /// calls the ItemWindow refresh to update the compass needle's heading
        /// </summary>
        /// <param name="heading">compass needle direction</param>
        public void UpdateCompass(double heading)
        {
            this.NeedleHead = heading;
            this.Refresh();
        }

        public void UpdateMonitor(Bitmap monitor)
        {
            // The window takes ownership of monitor: it is disposed on the next UpdateMonitor, or
            // when Open shows page 0 or 1.
            this.Image.Dispose();
            this.Image = monitor;

            this.Refresh();
        }
    }
}
