/*
 * Shows a button from a horizontal strip of equal-width frames, scaled to the control size. A
 * two-state button shows frame 1 while pressed and frame 0 otherwise; any other button plays the
 * strip on a separate thread when pressed. Frames are drawn straight onto a Graphics created in
 * the constructor, while OnPaint only repaints the first-frame copy made by SetBitmap.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Custom
{
    public class MotionButton : Control
    {
        #region Variable declaration

        public bool WaitEnd = false;
        public bool TwoState = false;
        public int FrameWidth = -1;
        public string Label = "";

        private int Frames;
        private int FrameHeight = -1;

        /// <summary>
        /// Control size cached by OnResize; SetBitmap and DrawFrame scale frames to it, so the
        /// control needs a size before SetBitmap.
        /// </summary>
        private int w;
        private int h;

        private Graphics gra;
        private Bitmap bitmap;
        private Bitmap clip;
        private bool pushed = false;

        private int iFrame = 0;
        public int startFrame = 0;
        public int lastFrame = 0;
        public int Delay = 100;
        public int Loops = 1;
        private int iLoops = 0;
        private Thread thr;

        #endregion

        public MotionButton()
        {
            gra = CreateGraphics();
            // SetBitmap and DrawFrame read FrameWidth, so a different frame width has to be
            // assigned before them.
            FrameWidth = Width;
        }

        public void SetBitmap(Bitmap bmp)
        {
            if (bitmap != null) bitmap.Dispose();
            bitmap = bmp;
            FrameHeight = bitmap.Height;

            if (clip != null) clip.Dispose();
            // Keeps frame 0 scaled to the control size for OnPaint.
            clip = new Bitmap(w, h);
            Graphics tmpgra = Graphics.FromImage(clip);
            tmpgra.DrawImage(bitmap, new Rectangle(0, 0, w, h), new Rectangle(0, 0, FrameWidth, FrameHeight), GraphicsUnit.Pixel);
            tmpgra.Dispose();

            Refresh();
        }

        public void SetState(bool push)
        {
            // Draws straight to the screen; a later repaint shows frame 0 from clip.
            pushed = push;
            if (pushed)
                DrawFrame(1);
            else DrawFrame(0);
        }

        #region Method overriding

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The animation draws through gra until it ends.
                if (thr != null) thr.Join();
                gra.Dispose();
                if (bitmap != null) bitmap.Dispose();
                if (clip != null) clip.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            w = Width;
            h = Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (clip != null) e.Graphics.DrawImage(clip, 0, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (TwoState) SetState(true);
            else StartMotion();
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (TwoState)
            {
                // Leaving the bounds while pressed releases the look, and coming back presses it
                // again.
                if ((e.X < 0) || (e.X >= w) || (e.Y < 0) || (e.Y >= h))
                    SetState(false);
                else
                    if (!pushed)
                        SetState(true);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (TwoState)
                if (pushed) SetState(false);
            base.OnMouseUp(e);
        }

        #endregion

        public void StartMotion()
        {
            // A press while the animation runs starts no second one.
            if (thr != null && thr.IsAlive) return;
            iLoops = 0;
            // A lastFrame of 0 means the whole strip, e.g. a 400-wide strip with 80-wide frames
            // gives 5.
            if (lastFrame == 0)
                Frames = bitmap.Width / FrameWidth;
            else Frames = lastFrame;

            thr = new Thread(new ThreadStart(Motion));
            thr.Start();
        }

        private void Motion()
        {
            // Steps from the current frame to Frames - 1, then counts a loop and shows startFrame,
            // so each pass ends on startFrame and the next run starts there. With 5 frames,
            // startFrame 0 and one loop it draws 1, 2, 3, 4, 0, pausing Delay ms after each.
            while (iLoops < Loops)
            {
                if (iFrame < Frames - 1)
                    iFrame++;
                else
                {
                    iLoops++;
                    iFrame = startFrame;
                }
                DrawFrame(iFrame);
                Thread.Sleep(Delay);
            }
        }

        private void DrawFrame(int iFrame)
        {
            // Frame 2 of 80-wide frames is read from x 160.
            int SourceX = iFrame * FrameWidth;
            Rectangle sourceRect = new Rectangle(SourceX, 0, FrameWidth, FrameHeight);
            Rectangle destRect = new Rectangle(0, 0, w, h);
            gra.DrawImage(bitmap, destRect, sourceRect, GraphicsUnit.Pixel);
            if (Label == "") return;

            Brush brush = new SolidBrush(Color.White);
            SizeF msize = gra.MeasureString(Label, Font);
            gra.DrawString(Label, Font, brush, destRect.Width / 2 - msize.Width / 2, destRect.Height / 2 - msize.Height / 2);
            brush.Dispose();
        }
    }
}
