/*
 * Shows a message panel with a dark caption bar, a centered message and up to four buttons, and
 * blocks the caller until a button is chosen, returning its number. Show stores its arguments in
 * static fields and then constructs the panel, whose constructor reads them to place the buttons.
 * Show then pumps events until a release over the pressed button sets the static result. Mouse
 * down records the button under the pointer and repaints with it flagged as pressed; mouse up
 * confirms or cancels that press. The panel is then taken off its owner and disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Custom
{
    public class MessagePanel : UserControl
    {
        /// <summary>
        /// Set to the chosen button number, 1 to 4, by OnMouseUp; zero means no choice yet, which
        /// keeps Show waiting.
        /// </summary>
        public static int result;

        /// <summary>
        /// Set by Show before the panel is built, since the constructor and painting read them.
        /// </summary>
        static string cap="";
        static string msg="";
        static string bt1="";
        static string bt2="";
        static string bt3="";
        static string bt4="";
        /// <summary>
        /// Button under the current press, passed to the drawing as pressed while nonzero.
        /// </summary>
        int MDresult;
        Point bt1p,bt2p,bt3p,bt4p;

        public MessagePanel()
        {
            // Reset so Show's wait loop does not return the previous panel's answer.
            result = 0;
            MDresult = 0;
            Text = string.Empty;
            Size = new Size(450, 240);
            // x is half the working width minus 225, half the panel width; e.g. a 480-wide area
            // gives 15.
            Location = new Point(Screen.PrimaryScreen.WorkingArea.Width / 2 - 225, 100);
            Font = new Font("Tahoma", 10, FontStyle.Bold);
            BackColor = Color.LightGray;

            // Layout depends on how many buttons there are, counted from bt1 up to the first empty
            // one. None shrinks the panel to 140 high, and one sits at x 155 so its 140-wide face
            // is centered. Two or three share the row at y 140, and four form two rows and grow
            // the panel to 340.
            if (bt1 == "") Size = new Size(450, 140);
            else
                if (bt2 == "")
                {
                    bt1p = new Point(155, 140);
                }
                else
                {
                    if (bt3 == "")
                    {
                        bt1p = new Point(75, 140);
                        bt2p = new Point(235, 140);
                    }
                    else if (bt4 == "")
                    {
                        bt1p = new Point(10, 140);
                        bt2p = new Point(155, 140);
                        bt3p = new Point(300, 140);
                    }
                    else
                    {
                        Size = new Size(450, 340);
                        bt1p = new Point(75, 140);
                        bt2p = new Point(235, 140);
                        bt3p = new Point(75, 240);
                        bt4p = new Point(235, 240);
                    }
                }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            //Background
            SolidBrush xbrush = new SolidBrush(Color.FromArgb(60, 60, 60));
            e.Graphics.FillRectangle(xbrush, 0, 0, Width, 40);
            xbrush.Color = Color.White;
            e.Graphics.DrawString(cap, Font, xbrush,10, 2);

            xbrush.Color = Color.Black;
            // Only the measured width is used; the height field is reused as the message's y,
            // which is 50 when the message holds a line break and 60 otherwise. A 200-wide message
            // on the 450-wide panel starts at x 125.
            Size msize = e.Graphics.MeasureString(msg, Font).ToSize();
            if (msg.Contains("\n"))
                msize.Height = 50;
            else msize.Height = 60;

            e.Graphics.DrawString(msg, Font, xbrush,
                Width / 2 - msize.Width / 2, msize.Height);
            xbrush.Dispose();

            Pen xpen = new Pen(Color.Black, 2);
            e.Graphics.DrawRectangle(xpen, 0, 0, Width - 2, Height - 2);
            e.Graphics.DrawLine(xpen, 0, 40, Width - 2,40);
            xpen.Dispose();

            //Button
            if (bt1 != ""  ) Mtd.DrawButton(e.Graphics, bt1p.X, bt1p.Y,140,80, bt1, MDresult == 1);
            if (bt2 != "" ) Mtd.DrawButton(e.Graphics, bt2p.X, bt2p.Y,140,80, bt2, MDresult == 2);
            if (bt3 != "" ) Mtd.DrawButton(e.Graphics, bt3p.X, bt3p.Y,140,80, bt3, MDresult == 3);
            if (bt4 != "" ) Mtd.DrawButton(e.Graphics, bt4p.X, bt4p.Y,140,80, bt4, MDresult == 4);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            MDresult = GetResult(e.X, e.Y);
            if (MDresult != 0)
                Refresh();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (MDresult == 0) return;
            int MUresult = GetResult(e.X,e.Y);
            // A release over the same button commits it; a release anywhere else cancels the press
            // and repaints it unpressed.
            if (MUresult == MDresult)
            {
                result = MUresult;
            }
            else
            {
                MDresult = 0;
                Refresh();
            }
        }

        private int GetResult(int mX, int mY)
        {
            // The top row answers between y 140 and 220, the bottom row between 240 and 320, and
            // edges do not count. The third button is in the top row unless there are four.
            if (mY < 140 || mY > 320) return 0;
            if (bt1 != "" )
                if (mY< 220 && (mX > bt1p.X)  && (mX < bt1p.X + 140) )
                    return 1;
            if (bt2 != "" )
                if (mY < 220 && (mX > bt2p.X) && (mX < bt2p.X + 140))
                    return 2;
            if (bt3 != "" )
                if ((bt3p.Y == 140 ? mY < 220 : mY > 240) && (mX > bt3p.X) && (mX < bt3p.X + 140))
                    return 3;
            if (bt4 != "")
                if (mY > 240 && (mX > bt4p.X) && (mX < bt4p.X + 140))
                    return 4;
            return 0;
        }

        [DllImport("coredll.dll")]
        private static extern int MessageBeep(uint BeepType);

        public static int Show(Control owner, string message, string caption, string button1, string button2, string button3, string button4)
        {
            cap = caption;
            msg = message;
            bt1 = button1;
            bt2 = button2;
            bt3 = button3;
            bt4 = button4;

            MessagePanel mp = new MessagePanel();
            mp.Parent = owner;
            mp.Anchor = AnchorStyles.Top;
            mp.BringToFront();
            MessageBeep(0x00000020);
            // DoEvents lets the panel's mouse handlers run, and only they can make result nonzero.
            while (result == 0)
                Application.DoEvents();

            mp.Parent.Controls.Remove(mp);
            mp.Dispose();
            return result;
        }
   }
}
