using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using Microsoft.WindowsMobile.Forms;

namespace Custom
{
    /// <summary>
    /// A point of interest. X holds longitude and Y latitude. Pict is a picture path or "nopict",
    /// Text is the description, and Tag is a map ID until Done turns it into a list file path.
    /// POIs on the map keep in Tag the list file they were loaded from or saved to.
    /// </summary>
    public struct POI
    {
        public double X;
        public double Y;
        public string Pict;
        public string Text;
        public string Tag;
    }

    public class POIPic : System.Windows.Forms.UserControl
    {
        #region Event handling.
        private System.EventHandler itemSelected;
        public event System.EventHandler ItemSelected
        {
            add { itemSelected += value; }
            remove { itemSelected -= value; }
        }
        #endregion

        /// <summary>
        /// -1 means no button; add mode sets 0 Attach, 1 Done, 2 Cancel, and show mode sets 2 OK, 3
        /// Delete. It is set before ItemSelected fires so handlers can read it.
        /// </summary>
        public int Index = -1;
        public POI poi;
        private string dir = "\\My Documents\\LiteTrack";

        private Font font;
        private System.Drawing.Brush brush;
        private Bitmap pict = null;
        private bool show;

        private TextBox desc;
        private TextBox lonbox;
        private TextBox latbox;
        private ListBox list;
        private CameraCaptureDialog ccd;
        private string plat;
        private string plon;


        public POIPic(double pLon, double pLat, string mapID)
        {
            font = new Font("", 11, FontStyle.Regular);
            brush = new SolidBrush(Color.Black);
            Size = new Size(460, 360);
            BackColor = Color.FromArgb(160, 160, 160);
            BorderStyle = BorderStyle.FixedSingle;

            lonbox = new TextBox();
            lonbox.Size = new Size(152, 20);
            lonbox.Location = new Point(295, 10);
            lonbox.BackColor = Color.LightGray;
            lonbox.BorderStyle = BorderStyle.None;
            // Values outside -360..360 leave the box empty for the user to type in.
            if (pLon >= -360 && pLon <= 360) lonbox.Text = pLon.ToString();
            else lonbox.Text = "";

            latbox = new TextBox();
            latbox.Size = new Size(152, 20);
            latbox.Location = new Point(295, 42);
            latbox.BackColor = Color.LightGray;
            latbox.BorderStyle = BorderStyle.None;
            if (pLat >= -360 && pLat <= 360) latbox.Text = pLat.ToString();
            else latbox.Text = "";

            poi = new POI();
            poi.Pict = "nopict";
            poi.Text = null;
            poi.Tag = mapID;

            show = false;
            ccd = new CameraCaptureDialog();
            ccd.Title = "Shot to POI";
            ccd.Resolution = new Size(320, 240);
            ccd.Mode = CameraCaptureMode.Still;
            ccd.Owner = this.Parent;

            desc = new TextBox();
            desc.Multiline = true;
            desc.Size = new Size(280, 90);
            desc.Location = new Point(12, 93 + 2);
            desc.BorderStyle = BorderStyle.Fixed3D;
            desc.BackColor = Color.FromArgb(210, 210, 210);

            list = new ListBox();
            list.Size = new Size(280, 120);
            list.Location = new Point(12, 222);
            list.BackColor = Color.FromArgb(210, 210, 210);
            list.Items.Add("POI-Common.lpf");
            list.Items.Add("POI-" + poi.Tag + ".lpf");
            // The map's own list is preselected; choosing index 0 makes Done switch Tag to
            // "Common".
            list.SelectedIndex = 1;

            Controls.Add(desc);
            Controls.Add(list);
            Controls.Add(lonbox);
            Controls.Add(latbox);
        }


        /// <summary>
        /// Show mode adds no child controls. poi is the map's POI unchanged, Tag included, so
        /// Delete can find it on the map and in its file.
        /// </summary>
        public POIPic(POI cp)
        {
            plat = cp.Y.ToString();
            plon = cp.X.ToString();
            poi = cp;
            // If the picture cannot be loaded, pict stays null, so paint shows "no picture"
            // instead of failing.
            if (cp.Pict != "nopict")
            {
                try
                {
                    // Read through File, which maps the phone's '\' paths under Mono as GDI+ does not.
                    pict = new Bitmap(new MemoryStream(File.ReadAllBytes(cp.Pict)));
                }
                catch
                {
                    pict = null;
                }
            }
            show = true;

            font = new Font("", 11, FontStyle.Regular);
            brush = new SolidBrush(Color.Black);
            Size = new Size(460, 360);
            BackColor = Color.FromArgb(160, 160, 160);
            BorderStyle = BorderStyle.FixedSingle;
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            if (show == false) PaintAddPOI(e.Graphics);
            else PaintShowPOI(e.Graphics);
        }


        private void PaintAddPOI(Graphics g)
        {
            Mtd.DrawButton(g, 306, 97, 140, 89, "Attach\npicture", false);
            Mtd.DrawButton(g, 316, 203, 120, 65, "Done", false);
            Mtd.DrawButton(g, 316, 279, 120, 65, "Cancel", false);

            // Each colour change disposes the old brush before replacing it, so only one brush is
            // held at a time.
            brush.Dispose();
            brush = new SolidBrush(Color.Yellow);
            g.DrawString("Point of interest", font, brush, 12, 7);
            brush.Dispose();
            brush = new SolidBrush(Color.LightGray);
            g.DrawString("lon", font, brush, 250, 7);
            g.DrawString("lat", font, brush, 250, 39);
            brush.Dispose();
            brush = new SolidBrush(Color.White);
            g.DrawString("Save to", font, brush, 12, 188);
            g.DrawString("Description", font, brush, 12, 60);
        }


        private void PaintShowPOI(Graphics g)
        {
            Mtd.DrawButton(g, 340, 10, 110, 65, "OK", false);
            Mtd.DrawButton(g, 340, 88, 110, 65, "Delete", false);

            Pen p = new Pen(Color.Black);
            g.DrawLine(p, 280, 270, Width, 270);
            g.DrawLine(p, 280, 270, 280, Height);
            p.Dispose();

            brush.Dispose();
            brush = new SolidBrush(Color.LightGray);
            StringFormat f = new StringFormat(StringFormatFlags.NoWrap);
            g.DrawString("lat\nlon", font, brush, 283, 280);
            g.DrawString(plat + "\n" + plon, font, brush, new Rectangle(325, 280, 120, 70), f);
            f.Dispose();

            if (pict != null) g.DrawImage(pict, 10, 10);
            else g.DrawString("no picture", font, brush, 10, 10);

            brush.Dispose();
            brush = new SolidBrush(Color.White);
            string tmp = poi.Text.Replace("<>", "\n");
            if (pict != null) g.DrawString(tmp, font, brush, new Rectangle(10, 260, 250, 70));
            else g.DrawString(tmp, font, brush, new Rectangle(10, 60, 310, 200));
        }


        #region MouseHandling
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            if (show == false) MouseDownAddPOI(e);
            else MouseDownShowPOI(e);
        }


        private void MouseDownAddPOI(System.Windows.Forms.MouseEventArgs e)
        {
            // Only x 326..446 counts as a hit. That matches Done and Cancel but only the right
            // part of the wider Attach button. A tap in that column on no button chooses none.
            if (e.X < 326 || e.X > 446) return;
            Index = -1;

            Graphics g = CreateGraphics();
            if (e.Y > 87 && e.Y < 176)
            {
                Index = 0;
                Mtd.DrawButton(g, 306, 97, 140, 89, "Attach\npicture", true);
            }
            if (e.Y > 199 && e.Y < 264)
            {
                Index = 1;
                Mtd.DrawButton(g, 316, 203, 120, 65, "Done", true);
            }
            if (e.Y > 279 && e.Y < 344)
            {
                Index = 2;
                Mtd.DrawButton(g, 316, 279, 120, 65, "Cancel", true);
            }
            g.Dispose();
            if (Index == -1) return;

            if (Index == 0)
            {
                // A cancelled capture resets Index and returns without raising ItemSelected.
                if (ccd.ShowDialog() == DialogResult.Cancel)
                {
                    Index = -1;
                    return;
                }
                poi.Pict = ccd.FileName;
            }
            if (Index == 1)
            {
                string errormsg = "";
                try
                {
                    // "12.5" and "12,5" read the same whatever the culture's decimal mark.
                    poi.X = Mtd.StringToDouble(lonbox.Text);
                    poi.Y = Mtd.StringToDouble(latbox.Text);
                }
                catch
                {
                    errormsg = "Invalid lon/lat value";
                }

                // This check runs after the coordinate check, so its message wins when both fail.
                if (desc.Text == "") errormsg = "Please fill POI's description";

                if (errormsg != "")
                {
                    Index = -1;
                    MessageBox.Show(errormsg, " Warning");
                    g = CreateGraphics();
                    Mtd.DrawButton(g, 316, 203, 120, 65, "Done", false);
                    g.Dispose();
                    return;
                }

                if (list.SelectedIndex == 0) poi.Tag = "Common";

                // The bitmap must be loaded before the camera file is deleted, read into memory so
                // that it holds no file open. It is then re-saved as PNG under Pictures, named by
                // tag and local time.
                if (poi.Pict != "nopict")
                {
                    pict = new Bitmap(new MemoryStream(File.ReadAllBytes(poi.Pict)));
                    File.Delete(poi.Pict);
                    if (!Directory.Exists(dir + "\\Pictures")) Directory.CreateDirectory(dir + "\\Pictures");
                    poi.Pict = dir + "\\Pictures\\POI-" + poi.Tag + Mtd.LocalTime(true) + ".png";
                    using (FileStream fs = File.Create(poi.Pict)) pict.Save(fs, System.Drawing.Imaging.ImageFormat.Png);
                }

                poi.Text = desc.Text.Replace('\n', '>').Replace('\r', '<');
                // mapID "M1" gives "\My Documents\LiteTrack\POI-M1.lpf".
                poi.Tag = dir + "\\POI-" + poi.Tag + ".lpf";
            }
            if (Index == 2)
            {
                // Cancel removes any photo captured in this session.
                if (poi.Pict != "nopict") File.Delete(poi.Pict);
            }

            itemSelected(this, e);
        }


        private void MouseDownShowPOI(System.Windows.Forms.MouseEventArgs e)
        {
            // Both show-mode buttons span x 340..450; taps outside that range, or between the
            // buttons, leave Index unchanged.
            if (e.X < 340 || e.X > 450) return;

            Graphics g = CreateGraphics();
            if (e.Y > 10 && e.Y < 75)
            {
                Index = 2;
                Mtd.DrawButton(g, 340, 10, 110, 65, "OK", true);
            }
            if (e.Y > 88 && e.Y < 153)
            {
                Index = 3;
                Mtd.DrawButton(g, 340, 88, 110, 65, "Delete", true);
            }
            g.Dispose();
            if (Index == -1) return;

            if (Index == 3)
            {
                // Button2 makes "No" the default, so a hasty tap does not confirm. No closes as
                // OK does; Yes keeps Index 3, on which the host deletes the POI.
                if (MessageBox.Show("This POI will be deleted, are you sure?", " Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    Index = 2;
            }
            itemSelected(this, e);
        }
        #endregion
    }
}
