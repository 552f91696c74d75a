using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Data.SQLite;

namespace Custom
{
    /// <summary>
    /// Map wizard. It writes <name>.lmf into the application folder in the layout LiteTrack.DBMap
    /// reads, from the tile service (zoom levels), as one picture made of its tiles (autoscale) or
    /// from an image file placed by the typed bounds in linear degrees. Exit is raised when the map
    /// is done or the wizard is cancelled, KeyboardReset when the keyboard should go.
    /// </summary>
    public class OSMapPicker : UserControl
    {
        public event EventHandler KeyboardReset;
        public event EventHandler Exit;
        /// <summary>
        /// These are public so the name and bounds can be set from outside. ReadBounds and Start
        /// read their Text.
        /// </summary>
        public TextBox tbMapW = new TextBox(), tbMapN = new TextBox(), tbMapE = new TextBox(), tbMapS = new TextBox(), tbName = new TextBox();

        /// <summary>The guide allows up to 1000 tiles a map.</summary>
        private const int MAXTILES = 1000;
        /// <summary>Longest side in px of an autoscale picture that the phone can still load.</summary>
        private const int MAXSIDE = 2048;
        /// <summary>Web Mercator ends at this latitude.</summary>
        private const double MAXLAT = 85.0511;

        // Indexes for rectangular buttons: 0-2
        private int Index = -1;
        private ValueSelector vsSource, vsZoom1, vsZoom2;
        private FileBrowser filebrowser;
        private string imgfile = "";
        private string msg = "";
        private Font fontT, fontM;
        private SolidBrush brush;

        public OSMapPicker()
        {
            fontT = new Font("Tahoma", 16.0f, FontStyle.Regular);
            fontM = new Font("Tahoma", 9.0f, FontStyle.Regular);
            brush = new SolidBrush(Color.Black);
            Size = new Size(480, 560);
            BackColor = Color.FromArgb(160, 160, 160);

            tbName.Bounds = new Rectangle(120, 58, 345, 40);
            tbMapW.Bounds = new Rectangle(60, 104, 160, 40);
            tbMapN.Bounds = new Rectangle(305, 104, 160, 40);
            tbMapE.Bounds = new Rectangle(60, 148, 160, 40);
            tbMapS.Bounds = new Rectangle(305, 148, 160, 40);

            vsSource = new ValueSelector("Source", "", "tile service|autoscale|from file", "tile service");
            vsSource.Location = new Point(0, 246);
            vsZoom1 = new ValueSelector("From zoom", "", "1|2|3|4|5|6|7|8|9|10|11|12|13|14|15|16|17|18", "5");
            vsZoom1.Location = new Point(0, 306);
            vsZoom2 = new ValueSelector("To zoom", "", "1|2|3|4|5|6|7|8|9|10|11|12|13|14|15|16|17|18", "6");
            vsZoom2.Location = new Point(0, 366);
            // ValueSelector tells no change, so the tile count is refreshed when a press ends.
            vsSource.MouseUp += new MouseEventHandler(vs_MouseUp);
            vsZoom1.MouseUp += new MouseEventHandler(vs_MouseUp);
            vsZoom2.MouseUp += new MouseEventHandler(vs_MouseUp);

            Controls.Add(tbName);
            Controls.Add(tbMapW);
            Controls.Add(tbMapN);
            Controls.Add(tbMapE);
            Controls.Add(tbMapS);
            Controls.Add(vsSource);
            Controls.Add(vsZoom1);
            Controls.Add(vsZoom2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            PaintCaption(gr, "Map Wizard", 0);
            brush.Color = Color.Black;
            gr.DrawString("Name", fontM, brush, 15, 66);
            gr.DrawString("W", fontM, brush, 15, 112);
            gr.DrawString("N", fontM, brush, 260, 112);
            gr.DrawString("E", fontM, brush, 15, 156);
            gr.DrawString("S", fontM, brush, 260, 156);
            PaintCaption(gr, "Source", 196);

            Mtd.DrawButton(gr, 15, 432, 140, 80, "Open\nfile", false);
            Mtd.DrawButton(gr, 170, 432, 140, 80, "Start", false);
            Mtd.DrawButton(gr, 325, 432, 140, 80, "Cancel", false);
            brush.Color = Color.Black;
            gr.DrawString(msg, fontM, brush, new Rectangle(15, 518, 450, 40));
        }

        private void PaintCaption(Graphics gr, string text, int y)
        {
            // The caption starts half its width left of the centre. A caption 200 wide on 480
            // starts at x 140.
            int textX = Width / 2 - (int)gr.MeasureString(text, fontT).Width / 2;
            brush.Color = Color.FromArgb(180, 180, 180);
            gr.FillRectangle(brush, 0, y, Width, 48);
            brush.Color = Color.FromArgb(220, 220, 220);
            // The light copy lies 1 px right of and 2 px below the dark one. It is drawn first so
            // the dark text lands on top.
            gr.DrawString(text, fontT, brush, textX + 1, y);
            brush.Color = Color.FromArgb(120, 120, 120);
            gr.DrawString(text, fontT, brush, textX, y - 2);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the button row, y 432 to 512, takes presses. A press between buttons leaves
            // Index at -1.
            if (e.Y < 432 || e.Y > 512) return;
            Graphics gr = CreateGraphics();
            if (e.X > 15 && e.X < 155)
            {
                Index = 0;
                Mtd.DrawButton(gr, 15, 432, 140, 80, "Open\nfile", true);
            }
            if (e.X > 170 && e.X < 310)
            {
                Index = 1;
                Mtd.DrawButton(gr, 170, 432, 140, 80, "Start", true);
            }
            if (e.X > 325 && e.X < 465)
            {
                Index = 2;
                Mtd.DrawButton(gr, 325, 432, 140, 80, "Cancel", true);
            }
            gr.Dispose();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Index -1 means the press did not start on a button.
            if (Index < 0) return;
            int i = Index;
            // Resetting Index first means a later mouse-up with no press on a button does nothing.
            Index = -1;
            // The buttons are repainted unpressed before any action, since an action may open a
            // message box.
            Refresh();
            if (e.Y < 432 || e.Y > 512) return;
            // A button acts only when the release lands on the button that was pressed. Sliding
            // off cancels.
            if (i == 0 && e.X > 15 && e.X < 155) StartFilebrowser();
            if (i == 1 && e.X > 170 && e.X < 310) Start();
            if (i == 2 && e.X > 325 && e.X < 465)
            {
                if (KeyboardReset != null) KeyboardReset(this, EventArgs.Empty);
                if (Exit != null) Exit(this, EventArgs.Empty);
            }
        }

        private void vs_MouseUp(object sender, MouseEventArgs e)
        {
            ShowMessage("");
            // Only the tile service source has a tile count.
            if (vsSource.Index != 0) return;
            try
            {
                ShowMessage(CountTiles(ReadBounds()) + " tiles (" + MAXTILES + " at most)");
            }
            catch { }
        }

        private void ShowMessage(string text)
        {
            msg = text;
            // Only the message strip is invalidated, and Update paints it at once. This lets
            // progress show while downloads hold the UI thread.
            Invalidate(new Rectangle(0, 514, Width, 50));
            Update();
        }

        private void StartFilebrowser()
        {
            filebrowser = new FileBrowser();
            filebrowser.Parent = this;
            filebrowser.Size = this.Size;
            filebrowser.BringToFront();
            filebrowser.sClick = true;
            filebrowser.OpenDialog("\\My Documents", "png|jpg|bmp|gif");
            filebrowser.GotSelection += new EventHandler(filebrowser_GotSelection);
        }

        private void filebrowser_GotSelection(object sender, EventArgs e)
        {
            // Close gives "" when no file was chosen.
            string f = filebrowser.Close();
            filebrowser.Dispose();
            // A cancelled browser keeps the file chosen before.
            if (f != "") imgfile = f;
            // msg is set directly, since the Refresh below repaints the whole control.
            if (imgfile != "") msg = "File: " + imgfile;
            Refresh();
        }

        /// <summary>W, N, E, S as typed; throws on text that is no number.</summary>
        private double[] ReadBounds()
        {
            return new double[] { Mtd.StringToDouble(tbMapW.Text), Mtd.StringToDouble(tbMapN.Text),
                                  Mtd.StringToDouble(tbMapE.Text), Mtd.StringToDouble(tbMapS.Text) };
        }

        /// <summary>
        /// First and last tile X and Y holding the bounds at a zoom, latitudes kept inside Web
        /// Mercator and the east/south edge kept on the last tile of the world.
        /// </summary>
        private int[] TileRange(double[] b, int z)
        {
            // Tiles at zoom z are numbered 0 to 2^z - 1, so the last is 31 at zoom 5.
            int max = (1 << z) - 1;
            // Latitudes beyond MAXLAT, where the projection ends, are cut back to it. North and
            // south each clamp their own side.
            PointD nw = Mtd.CoordsToTileXY(b[0], Math.Min(b[1], MAXLAT), z);
            PointD se = Mtd.CoordsToTileXY(b[2], Math.Max(b[3], -MAXLAT), z);
            // Truncation gives the tile holding each corner, and the clamps keep the indexes
            // inside the world.
            return new int[] { Math.Max(0, (int)nw.X), Math.Max(0, (int)nw.Y),
                               Math.Min(max, (int)se.X), Math.Min(max, (int)se.Y) };
        }

        private int CountTiles(double[] b)
        {
            int n = 0;
            // Both zoom limits are inclusive. With From above To, no level is counted and the
            // result is 0.
            for (int z = Convert.ToInt32(vsZoom1.Value); z <= Convert.ToInt32(vsZoom2.Value); z++)
            {
                int[] t = TileRange(b, z);
                // Ranges are inclusive: tiles 16..17 by 10..12 count 2 x 3 = 6.
                n += (t[2] - t[0] + 1) * (t[3] - t[1] + 1);
            }
            return n;
        }

        private void Start()
        {
            if (KeyboardReset != null) KeyboardReset(this, EventArgs.Empty);
            string name = tbName.Text.Trim();
            if (name == "")
            {
                MessageBox.Show("Type a name for the map.", " Map wizard");
                return;
            }
            double[] b;
            try
            {
                b = ReadBounds();
            }
            catch
            {
                MessageBox.Show("The bounds W, N, E, S must be numbers.", " Map wizard");
                return;
            }
            // Both service sources download. Only the file source works without a connection.
            if (vsSource.Index < 2 && !Mtd.IsConnected(3000))
            {
                MessageBox.Show("No map service: cannot connect.", " Map wizard");
                return;
            }
            if (vsSource.Index == 2 && imgfile == "")
            {
                MessageBox.Show("Open an image file first.", " Map wizard");
                return;
            }
            // A tile map above MAXTILES is refused before any file is made.
            if (vsSource.Index == 0 && CountTiles(b) > MAXTILES)
            {
                MessageBox.Show(CountTiles(b) + " tiles: a map holds at most " + MAXTILES + ".\nChoose a smaller area or fewer zoom levels.", " Map wizard");
                return;
            }

            string lmf = Path.Combine(Mtd.getAppDir(), name + ".lmf");
            // A map of the same name is replaced.
            if (File.Exists(lmf)) File.Delete(lmf);
            SQLiteConnection cn = new SQLiteConnection("Data Source=" + lmf + ";");
            try
            {
                cn.Open();
                // One transaction, so the tiles are not written to disk one by one.
                Exec(cn, "BEGIN");
                Exec(cn, "CREATE TABLE INFO (ID INTEGER PRIMARY KEY, C1 TEXT, C2 TEXT, C3 TEXT, C4 TEXT, C5 TEXT)");
                if (vsSource.Index == 0) MakeTiledMap(cn, b);
                else
                {
                    Exec(cn, "CREATE TABLE Img (ID INTEGER PRIMARY KEY, IMG BLOB)");
                    if (vsSource.Index == 1) MakeAutoscaleMap(cn, b);
                    else
                    {
                        // The file must be a picture that can be opened.
                        byte[] data = File.ReadAllBytes(imgfile);
                        // Decoding proves the bytes are a picture. An exception here ends in the
                        // catch below, which deletes the new file.
                        Image.FromStream(new MemoryStream(data)).Dispose();
                        // "0" in C1 marks a picture placed in linear degrees by the typed bounds.
                        // The service maps write "1" for Web Mercator.
                        AddInfo(cn, 1, "0", b[0], b[1], b[2], b[3]);
                        AddImage(cn, "Img", 1, data);
                    }
                }
                Exec(cn, "COMMIT");
                cn.Close();
            }
            catch (Exception ex)
            {
                // The connection is disposed before the delete so the file is no longer open. No
                // half-made map is left behind.
                cn.Dispose();
                File.Delete(lmf);
                ShowMessage("");
                MessageBox.Show("The map was not made:\n" + ex.Message, " Map wizard");
                return;
            }
            cn.Dispose();
            ShowMessage("");
            MessageBox.Show("Map \"" + name + "\" done.\nLoad it from the map menu.", " Map wizard");
            if (Exit != null) Exit(this, EventArgs.Empty);
        }

        /// <summary>
        /// Info row 1: Web Mercator and the edges of the last level's tiles, which every level
        /// covers; rows 2..: one level each. Tiles go row by row into table "Z" + zoom.
        /// </summary>
        private void MakeTiledMap(SQLiteConnection cn, double[] b)
        {
            int z1 = Convert.ToInt32(vsZoom1.Value), z2 = Convert.ToInt32(vsZoom2.Value);
            // Row 1 is built from the last level's whole tiles, which can reach past the typed
            // bounds.
            int[] t = TileRange(b, z2);
            PointD nw = Mtd.TileXYToCoords(t[0], t[1], z2);
            // The +1 takes the far edge of the last tile: tiles 16..17 end where tile 18 begins.
            PointD se = Mtd.TileXYToCoords(t[2] + 1, t[3] + 1, z2);
            AddInfo(cn, 1, "1", nw.X, nw.Y, se.X, se.Y);
            int row = 2, n = 0, all = CountTiles(b);
            for (int z = z1; z <= z2; z++)
            {
                t = TileRange(b, z);
                // On level rows, C2..C5 hold the first and last tile X and Y, not degrees.
                AddInfo(cn, row++, z.ToString(), t[0], t[1], t[2], t[3]);
                Exec(cn, "CREATE TABLE Z" + z + " (ID INTEGER PRIMARY KEY, IMG BLOB)");
                int w = t[2] - t[0] + 1;
                for (int y = t[1]; y <= t[3]; y++)
                    for (int x = t[0]; x <= t[2]; x++)
                    {
                        ShowMessage("Downloading tile " + (++n) + " of " + all);
                        // Tile IDs run row by row starting at 1. With w 3, the first tile of the
                        // second row is 4.
                        AddImage(cn, "Z" + z, (y - t[1]) * w + (x - t[0]) + 1, GetTile(z, x, y));
                    }
            }
        }

        /// <summary>
        /// One Web Mercator picture of the bounds at the highest zoom whose picture stays within
        /// MAXSIDE both ways; info row 1 holds the edges of its pixels.
        /// </summary>
        private void MakeAutoscaleMap(SQLiteConnection cn, double[] b)
        {
            // Zooms are tried from 18 downward, and the first whose picture fits is kept.
            int z = 18;
            PointD nw, se;
            do
            {
                nw = Mtd.CoordsToTileXY(b[0], Math.Min(b[1], MAXLAT), z);
                se = Mtd.CoordsToTileXY(b[2], Math.Max(b[3], -MAXLAT), z);
                // Tile spans times 256 give pixels. A span of 7.5 tiles is 1920 px, within
                // MAXSIDE.
                if ((se.X - nw.X) * 256 <= MAXSIDE && (se.Y - nw.Y) * 256 <= MAXSIDE) break;
            } while (--z > 0);
            // px and py are the north-west corner in world pixels at this zoom.
            int px = (int)(nw.X * 256), py = (int)(nw.Y * 256);
            // Each side is at least 1 px, so a Bitmap can still be made from collapsed bounds.
            int pw = Math.Max(1, (int)(se.X * 256) - px), ph = Math.Max(1, (int)(se.Y * 256) - py);
            Bitmap img = new Bitmap(pw, ph);
            Graphics g = Graphics.FromImage(img);
            // Tiles px/256 through (px+pw-1)/256 cover the picture. For example, px 300 and pw 600
            // need tiles 1..3.
            int n = 0, all = ((px + pw - 1) / 256 - px / 256 + 1) * ((py + ph - 1) / 256 - py / 256 + 1);
            for (int y = py / 256; y <= (py + ph - 1) / 256; y++)
                for (int x = px / 256; x <= (px + pw - 1) / 256; x++)
                {
                    ShowMessage("Zoom " + z + ": downloading tile " + (++n) + " of " + all);
                    Image tile = Image.FromStream(new MemoryStream(GetTile(z, x, y)));
                    // Each tile lands at its offset from the corner, and any part outside the
                    // picture is clipped.
                    g.DrawImage(tile, x * 256 - px, y * 256 - py, 256, 256);
                    tile.Dispose();
                }
            g.Dispose();
            // The stored edges are those of whole pixels, so they match the picture rather than
            // the typed bounds.
            nw = Mtd.TileXYToCoords(px / 256.0, py / 256.0, z);
            se = Mtd.TileXYToCoords((px + pw) / 256.0, (py + ph) / 256.0, z);
            AddInfo(cn, 1, "1", nw.X, nw.Y, se.X, se.Y);
            MemoryStream ms = new MemoryStream();
            img.Save(ms, ImageFormat.Png);
            img.Dispose();
            AddImage(cn, "Img", 1, ms.ToArray());
        }

        private byte[] GetTile(int z, int x, int y)
        {
            WebClient wc = new WebClient();
            byte[] data = wc.DownloadData(Mtd.ServiceUrl("tiles/" + z + "/" + x + "/" + y + ".png"));
            wc.Dispose();
            return data;
        }

        private void Exec(SQLiteConnection cn, string sql)
        {
            SQLiteCommand cm = new SQLiteCommand(sql, cn);
            cm.ExecuteNonQuery();
            cm.Dispose();
        }

        private void AddInfo(SQLiteConnection cn, int row, string c1, double c2, double c3, double c4, double c5)
        {
            SQLiteCommand cm = new SQLiteCommand("INSERT INTO INFO VALUES (@id, @c1, @c2, @c3, @c4, @c5)", cn);
            cm.Parameters.AddWithValue("@id", row);
            cm.Parameters.AddWithValue("@c1", c1);
            // Numbers are stored as text in the current culture's format.
            cm.Parameters.AddWithValue("@c2", c2.ToString());
            cm.Parameters.AddWithValue("@c3", c3.ToString());
            cm.Parameters.AddWithValue("@c4", c4.ToString());
            cm.Parameters.AddWithValue("@c5", c5.ToString());
            cm.ExecuteNonQuery();
            cm.Dispose();
        }

        private void AddImage(SQLiteConnection cn, string table, int index, byte[] data)
        {
            // Table names cannot be parameters; they are "Img" or "Z" + zoom.
            SQLiteCommand cm = new SQLiteCommand("INSERT INTO " + table + " VALUES (@id, @img)", cn);
            cm.Parameters.AddWithValue("@id", index);
            cm.Parameters.AddWithValue("@img", data);
            cm.ExecuteNonQuery();
            cm.Dispose();
        }
    }
}
