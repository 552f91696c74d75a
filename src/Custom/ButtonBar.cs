using System;
using System.Windows.Forms;
using System.Drawing;
using LiteTrack.Properties;

namespace Custom
{
    /// <summary>
    /// The main bottom task bar or command bar
    /// </summary>
    public class ButtonBar : Panel
    {
        #region Private Locals
        private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

        //index of the command chosen by the last button press
        public int Index = -1;

        //0 main, bsIndex (button set index) 1 (route) finish, 2 (route) load
        private int bsIndex = 0;

        /// <summary>
        /// Buttons are 120 px wide and sit side by side at x 0, 120, 240 and 360; b5p is placed at
        /// the right edge instead.
        /// </summary>
        private MotionButton b1p;
        private MotionButton b2p;
        private MotionButton b3p;
        private MotionButton b4p;
        private MotionButton b5p;

        //for combining the buttons
        Bitmap background;
        #endregion

        /// <summary>
        /// Raised after every button press, once Index holds the command code, so handlers read
        /// Index.
        /// </summary>
        public event EventHandler ItemSelected;

        #region Construct
        /// <summary>
        /// Constructor: 
        /// generate a static frame with 5 buttons
        /// </summary>
        public ButtonBar()
        {
            b1p = new MotionButton();
            b1p.FrameWidth = 60;
            b1p.Size = new Size(120, 112);
            b1p.Location = new Point(0, 0);
            b1p.TwoState = true;

            b2p = new MotionButton();
            b2p.FrameWidth = 60;
            b2p.Size = new Size(120, 112);
            b2p.Location = new Point(120, 0);
            b2p.TwoState = true;

            b3p = new MotionButton();
            b3p.FrameWidth = 60;
            b3p.Size = new Size(120, 112);
            b3p.Location = new Point(240, 0);
            b3p.TwoState = true;

            b4p = new MotionButton();
            b4p.FrameWidth = 60;
            b4p.Size = new Size(120, 112);
            b4p.Location = new Point(360, 0);
            b4p.TwoState = true;

            // b5p's X is taken from the Panel's width at construction time and set again in
            // OnResize once the real width is known.
            b5p = new MotionButton();
            b5p.FrameWidth = 60;
            b5p.Size = new Size(120, 112);
            //initially at bottom right
            b5p.Location = new Point(this.Width - 120, 0);
            b5p.TwoState = true;

            // Starts with the main set so the bar shows buttons before any state change.
            SelectButtonSet(0);

            b1p.MouseDown += new MouseEventHandler(button_MouseDown);
            b2p.MouseDown += new MouseEventHandler(button_MouseDown);
            b3p.MouseDown += new MouseEventHandler(button_MouseDown);
            b4p.MouseDown += new MouseEventHandler(button_MouseDown);
            b5p.MouseDown += new MouseEventHandler(button_MouseDown);

            // Builds the background for the default size, so a bar painted before any resize
            // has one.
            OnResize(EventArgs.Empty);
        }
        #endregion

        #region Override
        /// <summary>
        /// Rebuilds the background by stretching the empty button image
        /// over the whole bar and keeps the last button at the right edge.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            // A Bitmap cannot be created with zero width or height, so a collapsed bar keeps its
            // old background.
            if (this.Width <= 0 || this.Height <= 0) return;

            // The old background is disposed before it is replaced so each resize does not leave a
            // bitmap behind.
            if (background != null) background.Dispose();

            background = new Bitmap(this.Width, this.Height);
            Graphics G = Graphics.FromImage(background);
            //draw the background image
            Bitmap bmp = (Bitmap)resources.GetObject("BtnEmpty");
            // The empty button image is stretched to the bar's full size; for example, a 480 by
            // 112 bar scales the whole source image to 480 by 112.
            G.DrawImage(bmp,
                new Rectangle(0, 0, this.Width, this.Height),
                new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
            G.Dispose();
            bmp.Dispose();

            b5p.Location = new Point(this.Width - 120, 0);

            base.OnResize(e);
        }

        ///<summary>
        ///draw the button bar background
        ///</summary>

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws the bitmap built in OnResize, first from the constructor at the default size.
            e.Graphics.DrawImage(background, 0, 0);
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// choses the set of buttons based on the program state index
        /// </summary>
        /// <param name="ButtonSetIndex">
        /// 0 = main window
        /// 1 = finish route
        /// 2 = load route
        /// </param>
        public void SelectButtonSet(int ButtonSetIndex)
        {
            // bsIndex is kept because button_MouseDown maps the same button to a different command
            // per set; values outside 0 to 7 leave the bar empty.
            bsIndex = ButtonSetIndex;

            // The same five button objects are removed and re-added for each set, so their
            // MouseDown hookups from the constructor stay in place.
            this.Controls.Clear();
            if (bsIndex == 0)
            {
                //Gps state button
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnGps"));
                this.Controls.Add(b1p);
                //position state button
                b2p.SetBitmap((Bitmap)resources.GetObject("BtnMap"));
                this.Controls.Add(b2p);
                //track state button
                b3p.SetBitmap((Bitmap)resources.GetObject("BtnTrack"));
                this.Controls.Add(b3p);
                //main/system menu button
                b4p.SetBitmap((Bitmap)resources.GetObject("BtnMenu"));
                this.Controls.Add(b4p);
            }
            //finish route state
            else if (bsIndex == 1)
            {
                //ok button (proceed to key in destination)
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnOk"));
                this.Controls.Add(b1p);
                //cancel button (return to main with no destination)
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnCancel"));
                this.Controls.Add(b5p);
            }
            //route load state
            else if (bsIndex == 2)
            {
                //load button
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnLoad"));
                this.Controls.Add(b1p);
                //cancel
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnCancel"));
                this.Controls.Add(b5p);
            }
            //clear saved routes (from cancel button)
            else if (bsIndex == 3)
            {
                //clear button
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnDelete"));
                this.Controls.Add(b1p);
                //cancel
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnCancel"));
                this.Controls.Add(b5p);
            }
            //back to main window
            else if (bsIndex == 4)
            {
                //left default at bottom right
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnBack"));
                this.Controls.Add(b5p);
            }
            //track open (start track recording)
            else if (bsIndex == 5)
            {
                //open button
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnOpen"));
                this.Controls.Add(b1p);
                //back button at the bottom right
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnBack"));
                this.Controls.Add(b5p);
            }
            //key in a marker
            else if (bsIndex == 6)
            {
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnOk"));
                this.Controls.Add(b1p);
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnKey"));
                this.Controls.Add(b5p);
            }
            //track save
            else if (bsIndex == 7)
            {
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnKey"));
                this.Controls.Add(b5p);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// all mousedown events within the button bar are handled here
        /// </summary>
        private void button_MouseDown(object sender, MouseEventArgs e)
        {
            // Codes 0 to 3 are the main set's buttons, and 6 to 10 are b1p in sets 1, 2, 3, 5 and
            // 6. b1p is added only in those sets and in set 0.
            if (sender == b1p)
            {
                if (bsIndex == 0)  //Main
                    Index = 0;
                else if (bsIndex == 1)  //Finish Route
                    Index = 6;
                else if (bsIndex == 2)  //Load Route
                    Index = 7;
                else if (bsIndex == 3)  //Clear saved route
                    Index = 8;
                else if (bsIndex == 5)  //Track open
                    Index = 9;
                else if (bsIndex == 6)  //marker info
                    Index = 10;
            }
            else if (sender == b2p) Index = 1;

            else if (sender == b3p) Index = 2;

            else if (sender == b4p) Index = 3;

            else if (sender == b5p)
            {
                // b5p gives 11 in the key sets 6 and 7, 5 when cancelling Finish Route, and 4 for
                // every other cancel or back.
                if (bsIndex == 7) Index = 11;
                else if (bsIndex == 6) Index = 11;
                else if (bsIndex == 1) Index = 5; //coming from Finish Route
                else Index = 4;
            }

            ItemSelected(this, e);
        }
        #endregion
    }
}
