/*
 * A 480x480 control paints two rows of buttons itself: one exports a chosen LTF track file to GPX
 * or KML, the other shows, updates or trims the cells database. Buttons are hit-tested by fixed
 * coordinates. OnMouseDown stores the pressed button in Index and draws it pressed. OnMouseUp
 * draws it released and runs its action only if the pointer is still in that button's column.
 * Browse sets ltf, which both exports need, and each action sets a status string that OnPaint
 * draws, so actions call Refresh after changing one.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Data.SQLite;

namespace LiteTrack
{
    public class Tools : UserControl
    {
        // Indexes for rectangular buttons: 0-5
        private int Index = -1;

        private ComponentResourceManager resources;
        /// <summary>
        /// Holds the browser opened by StartFilebrowser, so that filebrowser_GotSelection can read
        /// the selection and dispose it.
        /// </summary>
        private Custom.FileBrowser filebrowser;
        /// <summary>
        /// Path of the selected track file. An empty string means none is chosen: both exports then
        /// refuse to run and OnPaint hides the export status line.
        /// </summary>
        private string ltf = "";
        private Font fontT, fontM;
        private SolidBrush brush;
        /// <summary>
        /// Status texts drawn under the matching buttons by OnPaint. The actions set them to a
        /// progress or done text and clear them on failure or on a new selection.
        /// </summary>
        private string msgGpx = "";
        private string msgKml = "";
        private string msgShw = "";
        private string msgUpd = "";
        private string msgClr = "";

        /// <summary>
        /// The fonts and single brush are created once and reused on every paint; OnPaint sets the
        /// brush colour before each draw.
        /// </summary>
        public Tools()
        {
            resources = new ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

            // Font loading
            fontT = new Font("Tahoma", 16.0f, FontStyle.Regular);
            fontM = new Font("Tahoma", 8.0f, FontStyle.Regular);

            // Brush initialization
            brush = new SolidBrush(Color.Black);

            // Form initialization
            this.Size = new Size(480, 480);
            this.BackColor = Color.FromArgb(160, 160, 160);

            return;
        }

        /// <summary>
        /// Draws each section as a grey band with an embossed caption, its buttons, and the status
        /// texts below them. All coordinates are fixed and must match the hit ranges in OnMouseDown
        /// and OnMouseUp.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            String msg;
            int textX;

            msg = "Export Tracks";
            // Centres the caption: with Width 480 and a caption measuring 160, textX = 240 - 80 =
            // 160.
            textX = Width / 2 - (int)gr.MeasureString(msg, fontT).Width / 2;
            // Fill background rectangle
            brush.Color = Color.FromArgb(180, 180, 180);
            gr.FillRectangle(brush, 0, 0, Width, 48);
            // Output caption
            brush.Color = Color.FromArgb(220, 220, 220);
            // A light copy one pixel right and a dark copy two pixels higher give the raised look.
            gr.DrawString(msg, fontT, brush, textX + 1, 0);
            brush.Color = Color.FromArgb(120, 120, 120);
            gr.DrawString(msg, fontT, brush, textX, -2);

            Custom.Mtd.DrawButton(gr, 15, 63, 140, 80, "Browse", false);
            Custom.Mtd.DrawButton(gr, 170, 63, 140, 80, "GPX", false);
            Custom.Mtd.DrawButton(gr, 325, 63, 140, 80, "KML", false);

            // Export status appears only once a file has been chosen, since it describes that
            // file.
            if (ltf != "")
            {
                // Output export status
                brush.Color = Color.Black;
                gr.DrawString("LTF selected", fontM, brush, 25, 153);
                gr.DrawString(msgGpx, fontM, brush, 190, 153);
                gr.DrawString(msgKml, fontM, brush, 345, 153);
            }

            msg = "Cells Database";
            textX = Width / 2 - (int)gr.MeasureString(msg, fontT).Width / 2;
            // Fill background rectangle
            brush.Color = Color.FromArgb(180, 180, 180);
            gr.FillRectangle(brush, 0, 188, Width, 49);
            // Output caption
            brush.Color = Color.FromArgb(220, 220, 220);
            gr.DrawString(msg, fontT, brush, textX + 1, 188);
            brush.Color = Color.FromArgb(120, 120, 120);
            gr.DrawString(msg, fontT, brush, textX, 186);

            Custom.Mtd.DrawButton(gr, 15, 252, 140, 80, "Show", false);
            Custom.Mtd.DrawButton(gr, 170, 252, 140, 80, "Update", false);
            Custom.Mtd.DrawButton(gr, 325, 252, 140, 80, "Trim", false);

            // The cell status texts are always drawn; while empty they show nothing.
            brush.Color = Color.Black;
            gr.DrawString(msgShw, fontM, brush, 45, 342);
            gr.DrawString(msgUpd, fontM, brush, 190, 342);
            gr.DrawString(msgClr, fontM, brush, 345, 342);

            return;
        }

        /// <summary>
        /// The hit band is y 65 to 145 for the first row and 255 to 335 for the second, and x 15 to
        /// 155, 170 to 310 and 325 to 465 for the columns, bounds excluded. A press outside them
        /// leaves Index at -1, so the release does nothing.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Y > 65 && e.Y < 145) // click on line 1
            {
                // CreateGraphics draws the pressed state at once, without waiting for a paint, and
                // is disposed right after.
                Graphics gr = this.CreateGraphics();
                if (e.X > 15 && e.X < 155)
                {
                    this.Index = 0;
                    Custom.Mtd.DrawButton(gr, 15, 63, 140, 80, "Browse", true);
                }
                if (e.X > 170 && e.X < 310)
                {
                    this.Index = 1;
                    Custom.Mtd.DrawButton(gr, 170, 63, 140, 80, "GPX", true);
                }
                if (e.X > 325 && e.X < 465)
                {
                    this.Index = 2;
                    Custom.Mtd.DrawButton(gr, 325, 63, 140, 80, "KML", true);
                }
                gr.Dispose();
                return;
            }

            if (e.Y > 255 && e.Y < 335) // click on line 2
            {
                Graphics gr = this.CreateGraphics();
                if (e.X > 15 && e.X < 155)
                {
                    this.Index = 3;
                    Custom.Mtd.DrawButton(gr, 15, 252, 140, 80, "Show", true);
                }
                if (e.X > 170 && e.X < 310)
                {
                    this.Index = 4;
                    Custom.Mtd.DrawButton(gr, 170, 252, 140, 80, "Update", true);
                }
                if (e.X > 325 && e.X < 465)
                {
                    this.Index = 5;
                    Custom.Mtd.DrawButton(gr, 325, 252, 140, 80, "Trim", true);
                }
                gr.Dispose();
                return;
            }
        }

        /// <summary>
        /// Y is not checked again, so a release anywhere in the pressed button's column runs its
        /// action. A release in another column only redraws the button. Index goes back to -1 in
        /// every case, so the next release without a press does nothing.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // If move was above element, return item to unactive state
            if (this.Index < 0) return;
            Graphics gr = this.CreateGraphics();
            if (this.Index == 0) Custom.Mtd.DrawButton(gr, 15, 63, 140, 80, "Browse", false);
            if (this.Index == 1) Custom.Mtd.DrawButton(gr, 170, 63, 140, 80, "GPX", false);
            if (this.Index == 2) Custom.Mtd.DrawButton(gr, 325, 63, 140, 80, "KML", false);
            if (this.Index == 3) Custom.Mtd.DrawButton(gr, 15, 252, 140, 80, "Show", false);
            if (this.Index == 4) Custom.Mtd.DrawButton(gr, 170, 252, 140, 80, "Update", false);
            if (this.Index == 5) Custom.Mtd.DrawButton(gr, 325, 252, 140, 80, "Trim", false);
            gr.Dispose();

            // Proccess mouse-up
            if (this.Index == 0 && e.X > 15 && e.X < 155) this.StartFilebrowser("tracks");
            if (this.Index == 1 && e.X > 170 && e.X < 310) this.LTF2GPX();
            if (this.Index == 2 && e.X > 325 && e.X < 465) this.LTF2KML();
            if (this.Index == 3 && e.X > 15 && e.X < 155) this.ShowCells();
            if (this.Index == 4 && e.X > 170 && e.X < 310) this.UpdateCells();
            if (this.Index == 5 && e.X > 325 && e.X < 465) this.ClearCells();
            this.Index = -1;
            return;
        }

        /// <summary>
        /// Creates the LiteTrack folder if it does not exist, then covers this control with a new
        /// browser of the same size, filtered by ext. The selection arrives later through
        /// GotSelection.
        /// </summary>
        private void StartFilebrowser(String ext)
        {
            String path_fb = @"\My Documents\LiteTrack";
            if (!Directory.Exists(path_fb)) Directory.CreateDirectory(path_fb);
            filebrowser = new Custom.FileBrowser();
            filebrowser.Parent = this;
            filebrowser.Size = this.Size;
            filebrowser.BringToFront();
            filebrowser.sClick = true;
            filebrowser.OpenDialog(path_fb, ext);

            // Event setting
            filebrowser.GotSelection += new System.EventHandler(filebrowser_GotSelection);
            return;
        }

        /// <summary>
        /// Close returns the chosen path. The old GPX and KML statuses are cleared because they
        /// describe the previous file.
        /// </summary>
        private void filebrowser_GotSelection(Object sender, System.EventArgs e)
        {
            // Take the selected file path and close the browser
            ltf = filebrowser.Close();
            filebrowser.Dispose();
            msgGpx = ""; msgKml = "";
            this.Refresh();
            return;
        }

        /// <summary>
        /// Writes the GPX next to the track file, replacing its extension. For \My
        /// Documents\LiteTrack\a.ltf, pathLTF is \My Documents\LiteTrack\a and nameLTF is a. A path
        /// with no dot makes Substring throw before anything is written.
        /// </summary>
        private void LTF2GPX()
        {
            if (ltf == "") { MessageBox.Show("No LTF selected"); return; }
            msgGpx = "in progress..."; this.Refresh();

            string pathLTF = ltf.Substring(0, ltf.LastIndexOf("."));
            string nameLTF = pathLTF.Substring(pathLTF.LastIndexOfAny(new char[] {'\\', '/'}) + 1);

            // The files are closed by using as well, should reading or writing throw.
            using var text = new StreamReader(ltf);
            // The first line is skipped. The next nine are joined with "; " into the description,
            // and any line past the end of the file adds an empty string.
            text.ReadLine();

            // Create GPX file
            using StreamWriter gpx = new StreamWriter(pathLTF + ".gpx", false);
            gpx.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>");
            gpx.WriteLine("<gpx xmlns=\"http://www.topografix.com/GPX/1/1\" creator=\"LiteTrack\" version=\"1.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd\">");
            gpx.WriteLine("<trk>");
            // Name and description are escaped, as a map's name may hold '&' or '<'.
            gpx.WriteLine("<name>" + SecurityElement.Escape(nameLTF) + "</name>");
            gpx.WriteLine("<desc>" + SecurityElement.Escape(text.ReadLine() + "; " + text.ReadLine() + "; " + 
                text.ReadLine() + "; " + text.ReadLine() + "; " + text.ReadLine() + "; " + 
                text.ReadLine() + "; " + text.ReadLine() + "; " + text.ReadLine() + "; " + 
                text.ReadLine() + ";") + "</desc>");
            gpx.WriteLine("<trkseg>");

            // Each remaining line gives latitude (text before the first space) and longitude (text
            // between the first and last space); the text after the last space is dropped. Commas
            // become dots, so "55,75 37,62 120" gives lat 55.75 and lon 37.62. A line with fewer
            // than two spaces makes Substring throw, and the catch skips it.
            while (!text.EndOfStream)
            {
                try
                {
                    string line = text.ReadLine();
                    int i = line.IndexOf(" ");
                    int c = line.LastIndexOf(" ");
                    String Lat = line.Substring(0, i).Replace(",", ".");
                    String Lon = line.Substring(i + 1, c - i - 1).Replace(",", ".");

                    gpx.WriteLine("<trkpt lat=\"" + Lat + "\" lon=\"" + Lon + "\">");
                    gpx.WriteLine("</trkpt>");
                }
                catch { }
            }

            gpx.WriteLine("</trkseg>");
            gpx.WriteLine("</trk>");
            gpx.WriteLine("</gpx>");
            // Closing here flushes the file before the status reports success.
            gpx.Close();
            text.Close();
            msgGpx = "   Done!"; this.Refresh();
            return;
        }

        /// <summary>
        /// Builds a KML file the same way as LTF2GPX, with the same name, description and line
        /// parsing, but writes every point into one LineString.
        /// </summary>
        private void LTF2KML()
        {
            if (ltf == "") { MessageBox.Show("No LTF selected"); return; }
            msgKml = "in progress..."; this.Refresh();

            string pathLTF = ltf.Substring(0, ltf.LastIndexOf("."));
            string nameLTF = pathLTF.Substring(pathLTF.LastIndexOfAny(new char[] {'\\', '/'}) + 1);

            // The files are closed by using as well, should reading or writing throw.
            using var text = new StreamReader(ltf);
            text.ReadLine();

            // Create KML file
            using StreamWriter kml = new StreamWriter(pathLTF + ".kml", false);
            kml.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            kml.WriteLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
            kml.WriteLine("<Document>");
            kml.WriteLine("<name>" + SecurityElement.Escape(nameLTF) + "</name>");
            kml.WriteLine("<description>" + SecurityElement.Escape(text.ReadLine() + "; " + text.ReadLine() + "; " +
                text.ReadLine() + "; " + text.ReadLine() + "; " + text.ReadLine() + "; " +
                text.ReadLine() + "; " + text.ReadLine() + "; " + text.ReadLine() + "; " +
                text.ReadLine() + ";") + "</description>");
            kml.WriteLine("<Placemark>");
            kml.WriteLine("<LineString>");
            kml.WriteLine("<coordinates>");

            while (!text.EndOfStream)
            {
                try
                {
                    string line = text.ReadLine();
                    int i = line.IndexOf(" ");
                    int c = line.LastIndexOf(" ");
                    String Lat = line.Substring(0, i).Replace(",", ".");
                    String Lon = line.Substring(i + 1, c - i - 1).Replace(",", ".");

                    // KML wants longitude first and an altitude, here always 0, so "55,75 37,62
                    // 120" is written as 37.62,55.75,0.
                    kml.WriteLine(Lon + "," + Lat + ",0");
                }
                catch { }
            }

            kml.WriteLine("</coordinates>");
            kml.WriteLine("</LineString>");
            kml.WriteLine("</Placemark>");
            kml.WriteLine("</Document>");
            kml.WriteLine("</kml>");
            kml.Close();
            text.Close();
            msgKml = "   Done!"; this.Refresh();
            return;
        }

        /// <summary>
        /// The update runs only if the connection check passes within the 3000 it is given. Parent
        /// is cast to GPSReader, so the control must sit inside one, or the cast throws.
        /// </summary>
        private void UpdateCells()
        {
            msgUpd = "in progress..."; this.Refresh();
            if (!Custom.Mtd.IsConnected(3000))
            {
                MessageBox.Show("Cannot connect to internet");
                msgUpd = "";
            }
            else
            {
                int i = ((GPSReader)Parent).UpdateCells();
                msgUpd = "   Done!";
            }
            this.Refresh();
            return;
        }

        /// <summary>
        /// Shows the CELL table in a grid over the buttons, with a header label. The connection is
        /// opened by hand for the count query only; the data adapter opens and closes it again by
        /// itself for Fill.
        /// </summary>
        private void ShowCells()
        {
            msgShw = "loading..."; this.Refresh();

            // Connection opening
            SQLiteConnection cn = new SQLiteConnection("Data Source=|DataDirectory|CellDB.lcf;");

            SQLiteCommand cm = new SQLiteCommand("SELECT MAX(ROWID) FROM CELL", cn);
            long maxRowId = 0;
            cn.Open();
            try
            {
                // On an empty table MAX returns DBNull, the cast throws, and maxRowId stays 0. The label
                // shows the highest ROWID, which can be larger than the real row count after Trim
                // has deleted rows.
                maxRowId = (long)cm.ExecuteScalar();
            }
            catch { }
            cn.Close();

            // Loads at most 1000 rows, so for a 1500-row table the label reads 1500 rows (1000
            // shown).
            SQLiteDataAdapter sqlda = new SQLiteDataAdapter("SELECT * FROM CELL LIMIT 1000", cn);
            DataSet dtst = new DataSet();
            sqlda.Fill(dtst);
            int i = dtst.Tables[0].Rows.Count;

            DataView dv = new DataView();
            dv.Table = dtst.Tables[0];

            // Dock Fill makes the grid take all of the control not used by the label, whatever
            // Location and Size say.
            DataGrid dg = new DataGrid();
            dg.BackColor = Color.FromArgb(255, 255, 192);
            dg.BackgroundColor = Color.FromArgb(255, 255, 192);
            dg.Dock = DockStyle.Fill;
            dg.Location = new System.Drawing.Point(55, 16);
            dg.Size = new System.Drawing.Size(240, 32);
            dg.DataSource = dv;
            dg.RowHeadersVisible = false;

            Label lb = new Label();
            lb.Dock = DockStyle.Top;
            lb.Font = new Font("Tahoma", 9.0f, FontStyle.Bold);
            lb.ForeColor = Color.FromArgb(0, 64, 128);
            lb.Location = new System.Drawing.Point(0, 0);
            lb.Size = new System.Drawing.Size(240, 32);
            lb.Text = " CELL table * " + maxRowId + " rows (" + i + " shown)";

            // Both controls are added to this control, so they cover the painted buttons until
            // removed.
            this.Controls.Add(lb);
            this.Controls.Add(dg);
            lb.BringToFront();
            // Docking is laid out from the back of the z-order forward. Bringing the grid to the
            // front after the label lets the label take the top strip first and the grid fill what
            // is left.
            dg.BringToFront();

            return;
        }

        /// <summary>
        /// Asks for confirmation with No as the default button, then deletes every cell whose LON
        /// and LAT are both 0. VACUUM then rebuilds the database file so the deleted rows' space is
        /// freed.
        /// </summary>
        private void ClearCells()
        {
            DialogResult res = MessageBox.Show("Cells with broken location will be deleted from database. Proceed?", "",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (res != DialogResult.No)
            {
                msgClr = "in progress..."; this.Refresh();
                // The connection is closed by using as well, should the delete or the vacuum throw.
                using SQLiteConnection cn = new SQLiteConnection("Data Source=|DataDirectory|CellDB.lcf;");
                SQLiteCommand cm = new SQLiteCommand("DELETE FROM CELL WHERE LON = 0 AND LAT = 0", cn);
                cn.Open();
                cm.ExecuteNonQuery();
                cm = new SQLiteCommand("VACUUM", cn);
                cm.ExecuteNonQuery();
                cn.Close();
                msgClr = "   Done!";
                this.Refresh();
            }
            else
            {
                // Redraws the control after the dialog closes, with the status left unchanged.
                this.Refresh();
            }
            return;
        }
    }
}
