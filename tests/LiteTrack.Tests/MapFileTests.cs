using System;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Custom;
using Xunit;

namespace LiteTrack.Tests
{
    /// <summary>
    /// Maps made by the map wizard from the tile service stand-in, loaded and
    /// deleted through the Map menu; then the .lmf layout DBMap and TerrMap read, and the
    /// wizard's refusals.
    /// </summary>
    public class MapFileTests : IClassFixture<Services>
    {
        /// <summary>
        /// Kept so a test that unsets SERVICES_URL can put back the running server's address
        /// afterwards.
        /// </summary>
        readonly Services services;

        /// <summary>
        /// xUnit builds this class once per test, so every test stops the shared server and starts
        /// it again. Start writes cells.txt and weather.txt as at first and points SERVICES_URL at
        /// the new port. Stop does nothing when no server is running.
        /// </summary>
        public MapFileTests(Services services)
        {
            this.services = services;
            services.Stop();
            services.Start();
        }

        /// <summary>
        /// For example, "MapFile-a" gives App.Dir/MapFile-a.lmf, the folder the map list and
        /// DeleteRemovesAMap check.
        /// </summary>
        static string Lmf(string name) { return Path.Combine(App.Dir, name + ".lmf"); }

        /// <summary>
        /// A new DBMap on each call, so each check reads the file as it is at that moment.
        /// </summary>
        static DBMap Db(string name)
        {
            DBMap db = new DBMap();
            db.InitConn(name + ".lmf");
            return db;
        }

        /// <summary>
        /// Reads a private field of the map control, for example "tileZoom", "mapCX" or the "Map"
        /// canvas bitmap.
        /// </summary>
        static T Field<T>(App app, string name) { return App.Field<T>(app.Map, name); }

        /// <summary>A picture in \My Documents for the wizard's "from file" source.</summary>
        static string Picture()
        {
            // The wizard's file browser opens on \My Documents, so the picture must be written
            // there under a name the test can find by row text.
            string file = @"\My Documents\MapFile-photo.png";
            Directory.CreateDirectory(@"\My Documents");
            using (Bitmap b = new Bitmap(300, 200))
            using (MemoryStream ms = new MemoryStream())
            {
                // A solid red fill lets the imported map be checked by a single pixel at its
                // centre.
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Red);
                b.Save(ms, ImageFormat.Png);
                File.WriteAllBytes(file, ms.ToArray());
            }
            return file;
        }

        /// <summary>
        /// Map menu 0, drag an area around 0,0 on the default map, OK: the wizard opens.
        /// </summary>
        static OSMapPicker OpenWizard(App app)
        {
            app.Menu(1, 0);
            // The drag runs 32 px right and down. The wizard test then expects west below 0, east
            // above 0 and north above south, so the area spans 0,0.
            app.Drag(app.Map, new Point(230, 250), new Point(262, 282));
            // The left bar key confirms the area. MapWizard is read only after that tap, once the
            // wizard exists.
            app.Bar(0);
            return app.Reader.MapWizard;
        }

        /// <summary>Names the map, steps the source (0 tiles, 1 autoscale, 2 file) and starts.</summary>
        static void MakeMap(App app, string name, int source)
        {
            OSMapPicker w = OpenWizard(app);
            // The name is set on the text box directly, with no key events.
            w.tbName.Text = name;
            // Each tap at this point steps the source one place, so source 2 ("from file") takes
            // two taps from the tiles default.
            for (int i = 0; i < source; i++) app.Tap(w, 315, 276);
            if (source == 2)
            {
                // This tap opens the FileBrowser that is looked up next among the wizard's
                // children.
                app.Tap(w, 85, 472);
                // The browser opens on \My Documents with png, the first filter.
                FileBrowser fb = w.Controls.OfType<FileBrowser>().First();
                Control box = App.Field<Control>(fb, "box");
                // The row is found by its private itext, and the tap lands 5 px inside it.
                app.Tap(box.Controls.Cast<Control>().First(r => App.Field<string>(r, "itext") == "MapFile-photo.png"), 5, 5);
            }
            // The start button. On success or refusal a message box shows, and App answers it and
            // records its text.
            app.Tap(w, 240, 472);
        }

        /// <summary>Map menu 'item' (1 load, 2 delete), the row of 'row', the bar's left key.</summary>
        static void ListAction(App app, int item, string row)
        {
            app.Menu(1, item);
            Pick(app, row);
        }

        /// <summary>On the open map list: the row of 'row', the bar's left key.</summary>
        static void Pick(App app, string row)
        {
            // Rows are matched by desc, so the list must already be open. ListAction opens it
            // through the menu first.
            CustomList list = App.Field<CustomList>(app.Reader, "maplist");
            app.Tap(list.Controls.Cast<CustomListItem>().First(r => r.desc == row), 5, 5);
            app.Bar(0);
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so cleanup works however far a test got.
        /// </summary>
        static void Delete(params string[] names)
        {
            foreach (string n in names) File.Delete(Lmf(n));
        }

        [Fact]
        public void WizardMakesATiledAnAutoscaleAndAnImportedMap()
        {
            // The picture is made before the App starts, so the browser lists it when opened.
            string pic = Picture();
            try
            {
                using (App app = new App())
                {
                    OSMapPicker w = OpenWizard(app);
                    Assert.True(app.Reader.Controls.Contains(w));
                    double west = Mtd.StringToDouble(w.tbMapW.Text), east = Mtd.StringToDouble(w.tbMapE.Text);
                    Assert.True(west < 0 && east > 0 && Mtd.StringToDouble(w.tbMapN.Text) > Mtd.StringToDouble(w.tbMapS.Text));
                    // Cancel must take the wizard off the reader; MakeMap then opens a new one.
                    app.Tap(w, 395, 472);                                   // Cancel
                    Assert.False(app.Reader.Controls.Contains(w));

                    MakeMap(app, "MapFile-tiled", 0);
                    // App records each box as its title, ": " and its text, so the expected
                    // entries include the title as shown.
                    Assert.Contains(" Map wizard: Map \"MapFile-tiled\" done.\nLoad it from the map menu.", App.Messages);
                    Assert.False(app.Reader.Controls.Contains(app.Reader.MapWizard));
                    Assert.True(app.Map.Visible);
                    MakeMap(app, "MapFile-auto", 1);
                    MakeMap(app, "MapFile-photo", 2);
                }
                // The files are read after the using block has closed the program.
                DBMap db = Db("MapFile-tiled");
                // Column 1 of INFO rows 1 to 4. The empty fourth value shows the tiled map has
                // three info rows, since rows past the last read "".
                Assert.Equal(new[] { "1", "5", "6", "" }, new[] { 1, 2, 3, 4 }.Select(r => db.GetInfoAt(r, 1)));
                // Tiles are kept in a table per zoom level ("Z6") at the service's 256x256 size.
                Assert.Equal(new Size(256, 256), db.GetTileByIndex("Z6", 1).Size);
                db = Db("MapFile-auto");
                // An autoscale map has one info row, and its single picture is stored in "Img".
                Assert.Equal("", db.GetInfoAt(2, 1));
                Size s = db.GetTileByIndex("Img", 1).Size;
                // The scaled picture is wider than one tile and at most 2048 on each side.
                Assert.True(s.Width > 256 && s.Width <= 2048 && s.Height <= 2048);
                db = Db("MapFile-photo");
                // An imported picture keeps its own 300x200 size and its red pixels.
                Assert.Equal("0", db.GetInfoAt(1, 1));
                Bitmap b = db.GetTileByIndex("Img", 1);
                Assert.Equal(new Size(300, 200), b.Size);
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(150, 100).ToArgb());
            }
            finally
            {
                File.Delete(pic);
                Delete("MapFile-tiled", "MapFile-auto", "MapFile-photo");
            }
        }

        [Fact]
        public void LoadedMapsShowTheirTilesOrPictureZoomAndPan()
        {
            try
            {
                using (App app = new App())
                {
                    MakeMap(app, "MapFile-tiled", 0);
                    MakeMap(app, "MapFile-auto", 1);

                    ListAction(app, 1, "MapFile-tiled.lmf");
                    // Loading a tiled map switches the map into tile mode and starts at level 5.
                    Assert.True(app.Map.TileFlag);
                    Assert.Equal(5, Field<int>(app, "tileZoom"));
                    Bitmap canvas = Field<Bitmap>(app, "Map");
                    // The centre tile comes from the service (not the blank white tile).
                    Assert.NotEqual(Color.White.ToArgb(), canvas.GetPixel(640, 640).ToArgb());
                    int h = app.Map.Height;
                    app.Tap(app.Map, 30, h - 60);                           // zoom in: level 6
                    Assert.Equal(6, Field<int>(app, "tileZoom"));
                    app.Tap(app.Map, 30, h - 60);                           // past the last level: 2x
                    Assert.True(app.Map.Z2xFlag);
                    // Dragging 100 px left must move the map centre mapCX.
                    int cx = Field<int>(app, "mapCX");
                    app.Drag(app.Map, new Point(300, 300), new Point(200, 300));
                    Assert.NotEqual(cx, Field<int>(app, "mapCX"));

                    ListAction(app, 1, "MapFile-auto.lmf");
                    // A single-picture map turns tile mode off, and its canvas is the stored
                    // picture at its stored size. Zoom in then goes straight to 2x.
                    Assert.False(app.Map.TileFlag);
                    Assert.Equal(Db("MapFile-auto").GetTileByIndex("Img", 1).Size, Field<Bitmap>(app, "Map").Size);
                    app.Tap(app.Map, 30, h - 60);
                    Assert.True(app.Map.Z2xFlag);
                }
            }
            finally { Delete("MapFile-tiled", "MapFile-auto"); }
        }

        [Fact]
        public void DeleteRemovesAMapButNotTheDefaultOrTheOneInUse()
        {
            try
            {
                using (App app = new App())
                {
                    // MapFile-b is a byte copy of MapFile-a, so it is listed. MapFile-a is then
                    // loaded and becomes the map in use.
                    MakeMap(app, "MapFile-a", 1);
                    File.Copy(Lmf("MapFile-a"), Lmf("MapFile-b"));
                    ListAction(app, 1, "MapFile-a.lmf");

                    // The delete list opens on the default map first, and that pick only warns.
                    ListAction(app, 2, "default map [built-in]");
                    Pick(app, "MapFile-a.lmf");                            // refused: the list stays
                    // The copy is not in use, so it is deleted from disk and from the list.
                    Pick(app, "MapFile-b.lmf");
                    Assert.Contains(" Warning: Cannot delete the default map.", App.Messages);
                    Assert.Contains(" Warning: Cannot delete this item cause currently in use.", App.Messages);
                    Assert.True(File.Exists(Lmf("MapFile-a")));
                    Assert.False(File.Exists(Lmf("MapFile-b")));
                    CustomList list = App.Field<CustomList>(app.Reader, "maplist");
                    Assert.DoesNotContain(list.Controls.Cast<CustomListItem>(), r => r.desc == "MapFile-b.lmf");
                }
            }
            finally { Delete("MapFile-a", "MapFile-b"); }
        }

        /// <summary>
        /// Zoom 15-16 around the sample's walk in Rome: the track's start and a POI typed beside it
        /// are drawn on the tiles at their places, at 15, at 16 and back at 15.
        /// </summary>
        [Fact]
        public void TrackAndPoiOnATiledMapSurviveAZoom()
        {
            // Set before the App starts, so its GPS reads the sample walk.
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", App.Sample);
            try
            {
                using (App app = new App())
                {
                    OSMapPicker w = OpenWizard(app);
                    w.tbName.Text = "MapFile-rome";
                    // The bounds box around the sample's walk in Rome.
                    w.tbMapW.Text = "12.485"; w.tbMapN.Text = "41.893"; w.tbMapE.Text = "12.497"; w.tbMapS.Text = "41.886";
                    for (int i = 0; i < 20; i++) app.Tap(w, 315, i < 10 ? 396 : 336);     // to zoom 16, from 15
                    app.Tap(w, 240, 472);
                    ListAction(app, 1, "MapFile-rome.lmf");
                    app.Menu(0, 0);
                    Assert.True(app.WaitFor(() => app.Status == "Receiving", 15000));
                    // Starting a track fills the buffer; its first two entries are the first
                    // point's latitude and longitude.
                    app.Menu(2, 0);
                    System.Collections.ArrayList buf = Field<System.Collections.ArrayList>(app, "buffer");
                    double lat = (double)buf[0], lon = (double)buf[1];
                    // Gives the track and its file time to gather points before the POI is added.
                    app.Pump(3000);
                    // The tap near the map's bottom-right corner opens the POI page whose boxes
                    // are filled next.
                    app.Tap(app.Map, app.Map.Width - 50, app.Map.Height - 50);
                    foreach (string[] b in new[] { new[] { "desc", "MapFile poi" }, new[] { "lonbox", "12.488" }, new[] { "latbox", "41.8915" } })
                        App.Field<TextBox>(app.Reader.PoiPic, b[0]).Text = b[1];
                    app.Tap(app.Reader.PoiPic, 380, 230);                   // Done
                    // Turns lon, lat into a pixel of the 1280x1280 canvas from the current map
                    // bounds. It is evaluated inside the loop because the bounds change with each
                    // zoom.
                    Func<double, double, Point> on = (x, y) => Mtd.CoordsToMapPoint(new Size(1280, 1280),
                        Field<double>(app, "mapW"), Field<double>(app, "mapN"), Field<double>(app, "mapE"), Field<double>(app, "mapS"), x, y, false);
                    int red = Color.Red.ToArgb(), h = app.Map.Height;
                    // Three passes: level 15 as loaded, then zoom in at x 30 to 16, then zoom out
                    // at x 70 back to 15.
                    for (int z = 15; z < 18; z++)
                    {
                        if (z > 15) app.Tap(app.Map, z == 16 ? 30 : 70, h - 60);    // zoom in, then out
                        Assert.Equal(z == 16 ? 16 : 15, Field<int>(app, "tileZoom"));
                        Bitmap canvas = Field<Bitmap>(app, "Map");
                        Point f = on(12.488, 41.8915), t = on(lon, lat);
                        Assert.Equal(red, canvas.GetPixel(f.X + 6, f.Y - 6).ToArgb());     // the flag's cloth
                        // Redrawn from the file, the track's first point gets a sprite: a red
                        // triangle from the point along the heading.
                        if (z > 15) Assert.Contains(red, Enumerable.Range(0, 81).Select(i => canvas.GetPixel(t.X - 4 + i % 9, t.Y - 4 + i / 9).ToArgb()));
                    }
                    app.Menu(2, 1);
                }
            }
            finally
            {
                Delete("MapFile-rome");
                // Removes any file in App.Docs whose name contains the map name.
                foreach (string f in Directory.GetFiles(App.Docs, "*MapFile-rome*")) File.Delete(f);
            }
        }

        /// <summary>
        /// A level 100 x 110 tiles keeps tiles 1..5120 in "Z10", 5121..10240 in "Z10_1" and the
        /// rest in "Z10_2"; the tiles at the table edges are told apart by colour, and rows past
        /// the last read "".
        /// </summary>
        [Fact]
        public void TheLayoutSplitsALevelPast5120TilesAndEndsAtTheLastInfoRow()
        {
            string lmf = Lmf("MapFile-split");
            try
            {
                // The .lmf is written straight with SQLite, with no wizard, to fix the exact
                // layout.
                using (SQLiteConnection cn = new SQLiteConnection("Data Source=" + lmf + ";"))
                {
                    cn.Open();
                    Action<string> sql = s => { using (SQLiteCommand c = new SQLiteCommand(s, cn)) c.ExecuteNonQuery(); };
                    Action<string, int, Color> tile = (t, i, col) =>
                    {
                        using (Bitmap b = new Bitmap(256, 256))
                        using (MemoryStream ms = new MemoryStream())
                        using (SQLiteCommand c = new SQLiteCommand("INSERT INTO " + t + " VALUES (@i, @b)", cn))
                        {
                            using (Graphics g = Graphics.FromImage(b)) g.Clear(col);
                            b.Save(ms, ImageFormat.Png);
                            c.Parameters.AddWithValue("@i", i);
                            c.Parameters.AddWithValue("@b", ms.ToArray());
                            c.ExecuteNonQuery();
                        }
                    };
                    sql("CREATE TABLE INFO (ID INTEGER PRIMARY KEY, C1 TEXT, C2 TEXT, C3 TEXT, C4 TEXT, C5 TEXT)");
                    // The comma in '-10,5' is read back unchanged, so INFO cells come back as
                    // stored text.
                    sql("INSERT INTO INFO VALUES (1, '1', '-10,5', '20.25', '25', '-5')");
                    sql("INSERT INTO INFO VALUES (2, '10', '500', '400', '599', '509')");
                    // Only Z10 and Z10_1 are created, and tiles are placed just at the table
                    // edges.
                    sql("CREATE TABLE Z10 (ID INTEGER PRIMARY KEY, IMG BLOB)");
                    sql("CREATE TABLE Z10_1 (ID INTEGER PRIMARY KEY, IMG BLOB)");
                    tile("Z10", 5120, Color.Red);
                    tile("Z10_1", 1, Color.Blue);
                    tile("Z10_1", 5120, Color.Green);
                }
                DBMap db = Db("MapFile-split");
                Assert.Equal("-10,5", db.GetInfoAt(1, 2));
                // Row 3 is past the last INFO row, so it reads "".
                Assert.Equal("", db.GetInfoAt(3, 1));
                Assert.Equal(Color.White.ToArgb(), db.GetBlank().GetPixel(10, 10).ToArgb());

                using (App app = new App())
                {
                    app.Map.LoadMap(lmf);
                    Assert.True(app.Map.TileFlag);
                    // Calls the private GetTile and samples pixel 5,5. The tile index is y * 100 +
                    // x + 1, for example 102 * 100 + 39 + 1 = 10240, which is 5120 in the second
                    // table.
                    Func<int, int, int> at = (x, y) => ((Bitmap)App.Call(app.Map, "GetTile", x, y)).GetPixel(5, 5).ToArgb();
                    Assert.Equal(Color.Red.ToArgb(), at(19, 51));       // index 51 * 100 + 19 + 1 = 5120
                    Assert.Equal(Color.Blue.ToArgb(), at(20, 51));      // 5121: tile 1 of Z10_1
                    Assert.Equal(Color.Green.ToArgb(), at(39, 102));    // 10240: tile 5120 of Z10_1
                    Assert.Equal(Color.White.ToArgb(), at(100, 0));     // outside the level: blank
                }
            }
            finally { File.Delete(lmf); }
        }

        [Fact]
        public void WizardRefusesNoNameTextBoundsNoServiceTooManyTilesAndNoFile()
        {
            try
            {
                using (App app = new App())
                {
                    OSMapPicker w = OpenWizard(app);
                    // Each refusal adds one box, so the newest message is the one to check.
                    Func<string> last = () => App.Messages.Last();
                    // With no name the start is refused first.
                    app.Tap(w, 240, 472);
                    Assert.Equal(" Map wizard: Type a name for the map.", last());
                    w.tbName.Text = "MapFile-no";
                    string east = w.tbMapE.Text;
                    // A non-numeric east bound is refused before any service is tried.
                    w.tbMapE.Text = "east";
                    app.Tap(w, 240, 472);
                    Assert.Equal(" Map wizard: The bounds W, N, E, S must be numbers.", last());
                    w.tbMapE.Text = east;
                    // With no service address the connection check fails. The address is restored
                    // right after so the tile-count check can run.
                    Environment.SetEnvironmentVariable("SERVICES_URL", null);
                    app.Tap(w, 240, 472);
                    Assert.Equal(" Map wizard: No map service: cannot connect.", last());
                    Environment.SetEnvironmentVariable("SERVICES_URL", services.Url);
                    // Ten steps up to zoom 16 make the area need more tiles than the wizard
                    // allows; the message includes the count.
                    for (int i = 0; i < 10; i++) app.Tap(w, 315, 396);    // to zoom 16
                    app.Tap(w, 240, 472);
                    Assert.StartsWith(" Map wizard: ", last());
                    Assert.Contains("tiles: a map holds at most 1000.", last());
                    app.Tap(w, 315, 276);
                    app.Tap(w, 315, 276);                                   // from file
                    app.Tap(w, 240, 472);
                    Assert.Equal(" Map wizard: Open an image file first.", last());
                    // After every refusal the wizard stays open and no map file is written.
                    Assert.True(app.Reader.Controls.Contains(w));
                    Assert.False(File.Exists(Lmf("MapFile-no")));
                }
            }
            finally { Delete("MapFile-no"); }
        }
    }
}
