/*
 * Draws a vertical menu from a bitmap whose left half holds each item unpressed and whose right
 * half holds it pressed, at half the on-screen size. The pointer's row decides index, which is
 * redrawn pressed as the pointer presses or moves onto it. Releasing over an item raises
 * ItemSelected, and handlers read index to see which one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Custom
{
    public class MotionMenu : Control
    {
        public event EventHandler ItemSelected; 
        
        #region Variable declaration

        public int items;
        public int itemHeight;
        public int index = -1;
        public string[] Labels;

        private Graphics gra;
        private Bitmap bitmap;
        public Bitmap clip;
        #endregion

        public MotionMenu()
        {
            gra = CreateGraphics();
        }

        public void SetBitmap(Bitmap bmp)
        {
            if (bitmap != null) bitmap.Dispose();
            bitmap = bmp;

            if (clip != null) clip.Dispose();
            clip = new Bitmap(Width, Height);
            Graphics tmpgra = Graphics.FromImage(clip);
            // Scales the whole unpressed left half to twice its size, so the source is half the
            // display resolution.
            tmpgra.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height * 2), new Rectangle(0, 0, bitmap.Width / 2, bitmap.Height), GraphicsUnit.Pixel);
            tmpgra.Dispose();

            Refresh();
        }

        private void SetState(int mouseX, int mouseY, bool push)
        {
            // Outside all items, the old item is redrawn unpressed and index is cleared; DrawFrame
            // reads index, so it runs before the change.
            if ((mouseX < 0) || (mouseX >= Width) || (mouseY < 0) || (mouseY >= itemHeight * items))
            {
                DrawFrame(0);
                index = -1;
            }
            else
                for (int i = 0; i < items; i++)
                    if (mouseY < itemHeight * (i + 1))
                    {
                        if (index != i)
                        {
                            DrawFrame(0);
                            index = i;
                            if (push)
                                DrawFrame(1);
                        }
                        return;
                    }
        }

        #region Method overriding
        
        protected override void OnPaint(PaintEventArgs e)
        {
            // The repaint shows every item unpressed, so nothing stays selected.
            index = -1;
            if (clip != null) e.Graphics.DrawImage(clip, 0, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            SetState(e.X, e.Y, true);
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            SetState(e.X, e.Y, true);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            SetState(e.X, e.Y, false);
            if(index!= -1)
                ItemSelected(this,EventArgs.Empty);

            base.OnMouseUp(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Off-control coordinates take the outside branch, unpressing the item.
            SetState(-1,-1, false);
            base.OnLostFocus(e);
        }
        #endregion

        private void DrawFrame(int iFrame)
        {
            if (index == -1) return;
            // With a 200-wide bitmap, itemHeight 60, index 2 and frame 1, the source is (100, 60,
            // 100, 30), drawn at (0, 120, 200, 60).
            Rectangle sourceRect = new Rectangle(
                bitmap.Width / 2 * iFrame, itemHeight / 2 * index,
                bitmap.Width / 2, itemHeight / 2);
            Rectangle destRect = new Rectangle(0, itemHeight * index,
                bitmap.Width, itemHeight);

            gra.DrawImage(bitmap, destRect, sourceRect, GraphicsUnit.Pixel);

            if (Labels == null) return;
            if (Labels[index] == "") return;

            Brush brush = new SolidBrush(Color.White);
            SizeF msize = gra.MeasureString(Labels[index], Font);
            gra.DrawString(Labels[index], Font, brush, destRect.Width / 2 - msize.Width / 2, destRect.Y + destRect.Height / 2 - msize.Height / 2);
            brush.Dispose();
        }

    }
}
