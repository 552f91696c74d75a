/*
 * Drives the whole program through its menus, button bar and taps on the default 1024x512 world
 * map, then checks the results in files, in message text and in map pixels. Track and the lpf
 * files are written into App.Docs before the App is made, so that its file browser lists them.
 * Pick finds a browser row by name and taps it. OnWorld and MapPixel turn coordinates into pixels
 * of the map bitmap, so each test can check what was drawn at a place. Each test builds its own
 * App in a using block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Custom;
using Xunit;

namespace LiteTrack.Tests
{
    /// <summary>
    /// On the default world map, through the program's bar,
    /// menus and pages.
    /// </summary>
    public class MapJobsTests
    {
        private static readonly Size World = new Size(1024, 512);

        /// <summary>
        /// A track of 21 points from Rome 3° north-east, its stats written with a ',' mark.
        /// </summary>
        private static string Track(string name)
        {
            // The header is ten lines, so the points start at line index 10. Time and Dist use ','
            // while SpdA and AltH use '.', so reading these stats needs both decimal marks.
            string file = Path.Combine(App.Docs, name);
            Directory.CreateDirectory(App.Docs);
            File.WriteAllLines(file, new[] { "Format dat: Metadata + Body [Latitude Longitude Heading]",
                "Origin map: default", "Trip start: Local Time 5/18/2024 9:30:04 AM", "Time (min): 90,5",
                "Dist (kms): 2375,5", "SpdT (kmh): 120", "SpdA (kmh): 95.25", "AltH (mts): 320.5",
                "AltL (mts): 12", "Samp (num): 21" }
                .Concat(Enumerable.Range(0, 21).Select(i => (41.9 + i * 0.15) + " " + (12.5 + i * 0.15) + " 45")));
            return file;
        }

        private static T Find<T>(Control c) where T : Control
        {
            // Checks c itself before its children, depth first, so the outermost match wins;
            // returns null when no control in the tree is a T.
            if (c is T) return (T)c;
            foreach (Control k in c.Controls)
            {
                T t = Find<T>(k);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>Taps the file browser's row of the given file.</summary>
        private static void Pick(App app, string name)
        {
            Control box = App.Field<Control>(Find<FileBrowser>(app.Reader), "box");
            // First throws if no row's itext equals the name, so a file missing from the listing
            // fails here.
            Control row = box.Controls.Cast<Control>().First(r => App.Field<string>(r, "itext") == name);
            app.Tap(row, 5, 5);
        }

        private static Point OnWorld(double lon, double lat)
        {
            // The map spans -180..180 by 90..-90 on World, so Rome (12.4964, 41.9028) lands on
            // (547, 136).
            return Mtd.CoordsToMapPoint(World, -180, 90, 180, -90, lon, lat, true);
        }

        private static Color MapPixel(App app, Point p)
        {
            return App.Field<Bitmap>(app.Map, "Map").GetPixel(p.X, p.Y);
        }

        [Fact]
        public void MapListShowsTheMapsAndLoadsTheChosenOne()
        {
            // An empty .lmf in App.Dir is enough to add a row to the map list; it is removed in
            // finally even when an assert fails.
            string lmf = Path.Combine(App.Dir, "MapJobs-list.lmf");
            File.WriteAllText(lmf, "");
            try
            {
                using (App app = new App())
                {
                    app.Menu(1, 1);
                    CustomList list = App.Field<CustomList>(app.Reader, "maplist");
                    Assert.True(app.Reader.Controls.Contains(list));
                    Assert.Equal("default map [built-in]", ((CustomListItem)list.Controls[0]).desc);
                    Control row = list.Controls.Cast<CustomListItem>().First(r => r.desc == "MapJobs-list.lmf");
                    app.Tap(row, 5, 5);
                    // The tapped row becomes both the list's Index and its focused item.
                    Assert.Equal(list.Controls.IndexOf(row), list.Index);
                    Assert.Same(row, list.getFocusedItem());
                    // The tap goes back to the built-in row, so Bar(0) loads "default" and closes
                    // the list.
                    app.Tap(list.Controls[0], 5, 5);
                    app.Bar(0);
                    Assert.False(app.Reader.Controls.Contains(list));
                    Assert.Equal("default", app.Map.GetMapName());
                }
            }
            finally { File.Delete(lmf); }
        }

        [Fact]
        public void PoisOfALpfAreDrawnAsFlagsWhereTheyBelong()
        {
            Directory.CreateDirectory(App.Docs);
            File.WriteAllLines(Path.Combine(App.Docs, "MapJobs-cities.lpf"), new[] {
                "31.2357 30.0444 \"\" \"Cairo\"", "37,6173 55,7558 \"\" \"Moscow\"" });
            using (App app = new App())
            {
                app.Menu(1, 3);
                Pick(app, "MapJobs-cities.lpf");
                Assert.Contains(App.Messages, m => m.Contains("2 POI loaded"));
                // The flag's cloth is right of and above the point.
                foreach (Point p in new[] { OnWorld(31.2357, 30.0444), OnWorld(37.6173, 55.7558) })
                    Assert.Equal(Color.Red.ToArgb(), MapPixel(app, new Point(p.X + 6, p.Y - 5)).ToArgb());
                // (-70, 0) has no POI, so no red is expected there.
                Assert.NotEqual(Color.Red.ToArgb(), MapPixel(app, OnWorld(-70, 0)).ToArgb());
            }
        }

        [Fact]
        public void RecordingWritesATrackFile()
        {
            using (App app = App.Receiving(App.Sample))
            {
                // Starting a recording sets RecFlag and posts the trip's start time message.
                app.Menu(2, 0);
                Assert.True(app.Map.RecFlag);
                Assert.Contains(App.Messages, m => m.Contains("TRIP BEGINNING TIME"));
                app.Pump(4000);
                app.Menu(2, 1);
                Assert.False(app.Map.RecFlag);
                // ltf names the file being recorded. Its header matches the layout Track writes,
                // and lines[10] is the first point, whose latitude is near 41.89.
                string[] lines = File.ReadAllLines(App.Field<string>(app.Map, "ltf"));
                Assert.Equal("Origin map: default", lines[1]);
                Assert.StartsWith("Dist (kms): ", lines[4]);
                Assert.True(lines.Length > 12);
                Assert.InRange(Mtd.StringToDouble(lines[10].Split(' ')[0]), 41.88, 41.90);
                Assert.Contains(App.Messages, m => m.Contains("has been successfully saved"));
            }
        }

        [Fact]
        public void LoadedTrackIsDrawnWhereItsPointsAreWithItsStats()
        {
            Track("MapJobs-load.ltf");
            using (App app = new App())
            {
                app.Menu(2, 2);
                Pick(app, "MapJobs-load.ltf");
                Assert.EndsWith("MapJobs-load.ltf", App.Field<string>(app.Map, "ltf"));
                // Point 10 of the track sits at lon 14.0, lat 43.4. The pixel 2 px right of and
                // below it is expected to be red.
                Point p = OnWorld(12.5 + 10 * 0.15, 41.9 + 10 * 0.15);
                Assert.Equal(Color.Red.ToArgb(), MapPixel(app, new Point(p.X + 2, p.Y + 2)).ToArgb());
                // Tapping 40 px above the bottom centre of the map turns on the track stats; the
                // stats are read from the header, with "2375,5" giving 2375.5.
                app.Tap(app.Map, app.Map.Width / 2, app.Map.Height - 40);
                Assert.True(app.Map.itrkFlag);
                TRACKSTAT st = App.Field<TRACKSTAT>(app.Map, "tStat");
                Assert.Equal(2375.5, st.Dist, 3);
                Assert.Equal(TimeSpan.FromMinutes(90.5), st.Time);
            }
        }

        [Fact]
        public void TrackViewerDrawsTheTrackAndSavesItsPicture()
        {
            string file = Track("MapJobs-view.ltf");
            string bmp = Path.ChangeExtension(file, ".bmp");
            File.Delete(bmp);
            File.WriteAllLines(Path.Combine(App.Docs, "MapJobs-view.lpf"), new[] { "10 10 \"\" \"Flag\"" });
            string corner = Path.Combine(App.Docs, "MapJobs-corner.ltf");
            // Reuses the ten header lines of the viewer track and gives only two points, the
            // second 0.013° north and west of the first.
            File.WriteAllLines(corner, File.ReadLines(file).Take(10).Concat(new[] { "41.9 12.5 0", "41.913 12.487 315" }));
            using (App app = new App())
            {
                // Opened while a POI is shown, the viewer still gets its own bar.
                app.Menu(1, 3);
                Pick(app, "MapJobs-view.lpf");
                Point flag = OnWorld(10, 10);
                // A map pixel is turned into a view pixel by subtracting the map centre and adding
                // half the view size. The -10 aims at the flag's cloth above the point.
                app.Tap(app.Map, flag.X - App.Field<int>(app.Map, "mapCX") + app.Map.Width / 2,
                    flag.Y - App.Field<int>(app.Map, "mapCY") + app.Map.Height / 2 - 10);
                Assert.Same(app.Reader, app.Reader.PoiPic.Parent);
                app.Menu(2, 3);
                // Menu(2, 3) opens the track viewer even while the POI picture is shown. BmpFlag
                // is set, and Bar(0) then brings up a file browser.
                Assert.True(app.Map.BmpFlag);
                app.Bar(0);
                Assert.NotNull(Find<FileBrowser>(app.Reader));
                Pick(app, "MapJobs-view.ltf");
                Assert.EndsWith("MapJobs-view.ltf", App.Field<string>(app.Map, "ltfBmp"));
                app.Tap(app.Map, 36, app.Map.Height - 36);
                Assert.True(app.Map.PtsFlag);
                app.Tap(app.Map, app.Map.Width - 40, app.Map.Height - 40);
                // The picker reused after its last filter, for a plain name and fewer filters.
                FileBrowser fb = Find<FileBrowser>(app.Reader);
                app.Tap(app.Reader, 440, 70);
                CustomMenu menu = fb.Controls.OfType<CustomMenu>().First();
                app.Tap(menu, 10, menu.Height - 5);
                fb.SaveDialog("MapJobs-plain.bmp", "bmp|jpg");
                // A plain name given to SaveDialog is kept as it is in the name field.
                Assert.Equal("MapJobs-plain.bmp", App.Field<FileBrowser.FileBrowserInput>(fb, "tbf").FileName);
                fb.SaveDialog(bmp, "bmp|jpg|gif|png");
                // The save dialog's bar: the file name above, "save" in the second row.
                app.Tap(app.Reader, 370, 110);
                Assert.True(File.Exists(bmp));
                // Read through a stream: libgdiplus opens no '\' paths itself.
                using (Stream f = File.OpenRead(bmp)) using (Bitmap b = new Bitmap(f)) Assert.True(b.Width >= 480);

                // A point near the north-west corner grows the picture both ways; the first point's
                // dot stays at the start.
                app.Bar(0);
                Pick(app, "MapJobs-corner.ltf");
                Bitmap pic = App.Field<Bitmap>(app.Map, "Bmp");
                // With its north-west point, this track's picture is 600x600.
                Assert.Equal(new Size(600, 600), pic.Size);
                // bmpSX and bmpSY mark where the first point sits in the grown picture; the start
                // dot there is teal.
                Assert.Equal(Color.Teal.ToArgb(), pic.GetPixel(App.Field<int>(app.Map, "bmpSX"), App.Field<int>(app.Map, "bmpSY")).ToArgb());
            }
        }

        [Fact]
        public void ToolsExportATrackToGpxAndKml()
        {
            string file = Track("MapJobs-export.ltf");
            // The old exports are deleted first, so the reads below see only the files written by
            // this run.
            File.Delete(Path.ChangeExtension(file, ".gpx"));
            File.Delete(Path.ChangeExtension(file, ".kml"));
            using (App app = new App())
            {
                app.Menu(3, 0);
                app.Tap(app.Reader, 85, 103);
                Pick(app, "MapJobs-export.ltf");
                app.Tap(app.Reader, 240, 103);
                app.Tap(app.Reader, 395, 103);
                string gpx = File.ReadAllText(Path.ChangeExtension(file, ".gpx"));
                string kml = File.ReadAllText(Path.ChangeExtension(file, ".kml"));
                // Splitting on "<trkpt" gives one piece more than there are matches, so 21 pieces
                // less one means one trkpt for each track point.
                Assert.Equal(21, gpx.Split(new[] { "<trkpt" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("lat=\"41.9\"", gpx);
                // The GPX gives latitude as an attribute with a '.' mark. The KML gives "lon,lat"
                // pairs, so the first point reads 12.5,41.9.
                Assert.Contains("12.5,41.9", kml);
            }
        }

        [Fact]
        public void MapControlsZoomPanMeasureAndCentre()
        {
            using (App app = new App())
            {
                TerrMap map = app.Map;
                int h = map.Height;
                Func<string, int> at = name => App.Field<int>(map, name);
                // The view starts centred on the middle of the 1024x512 map.
                Assert.Equal(new Point(512, 256), new Point(at("mapCX"), at("mapCY")));
                app.Tap(map, 25, h - 60);
                Assert.True(map.Z2xFlag);
                app.Drag(map, new Point(240, 320), new Point(340, 340));
                Assert.False(map.CntFlag);
                // A drag of 100 px right and 20 px down moves the centre 100 and 20 map px the
                // other way, from (512, 256) to (412, 236). Dragging also turns off CntFlag.
                Assert.Equal(new Point(412, 236), new Point(at("mapCX"), at("mapCY")));

                // Two double taps; in 2x the second, 140 px left and 120 px up, is 70 and 60 map
                // px away.
                app.Tap(map, 240, 320);
                App.Call(map, "OnDoubleClick", EventArgs.Empty);
                app.Tap(map, 100, 200);
                App.Call(map, "OnDoubleClick", EventArgs.Empty);
                Assert.True(map.MarkFlag);
                PointD c1 = App.Field<PointD>(map, "mrkC1"), c2 = App.Field<PointD>(map, "mrkC2");
                Assert.Equal(Mtd.MapPointToCoords(World, -180, 90, 180, -90, 412, 236, true), c1);
                Assert.Equal(Mtd.MapPointToCoords(World, -180, 90, 180, -90, 342, 176, true), c2);
                // 70 by 60 map px on this map is about 24.6° of longitude by 21.1° of latitude,
                // which gives a surface distance of about 3490 km.
                Assert.InRange(Mtd.CalcDistance(c1.X, c1.Y, c2.X, c2.Y), 3490, 3495);

                app.Tap(map, 75, h - 60);   // closes the distance panel
                app.Tap(map, 75, h - 60);   // zooms out
                Assert.False(map.Z2xFlag);
                app.Tap(map, 50, 50);
                Assert.True(map.CntFlag);
                // The tap at (50, 50) turns CntFlag back on, and the view returns to the map's
                // middle.
                Assert.Equal(new Point(512, 256), new Point(at("mapCX"), at("mapCY")));
            }
        }
    }
}
