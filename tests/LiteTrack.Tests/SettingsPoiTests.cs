/*
 * Drives settings, GPS sleep and POI editing through App, checking the results in LiteTrack.cfg,
 * in .lpf POI files and in the map's bitmap. Pixel and TapFlag both turn a longitude and latitude
 * into a point on a 1024×512 world map with Mtd.CoordsToMapPoint. Pixel reads that point in the
 * map bitmap, while TapFlag turns it into a control coordinate by using the map centre mapCX/mapCY
 * and half the control size. TapFlag therefore holds only while the map is still centred as at
 * start. Settings arrays passed to App follow the cfg line order shown in the first test.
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
    /// Settings, GPS sleep and deleting a POI, and the rules they rest on: the
    /// settings file, the decimal mark of a typed POI and paths that the framework gives with '/'.
    /// </summary>
    public class SettingsPoiTests
    {
        /// <summary>
        /// The default world map's size. Both helpers place points on a bitmap of this size, so a
        /// different map size would offset them.
        /// </summary>
        private static readonly Size World = new Size(1024, 512);

        private static string[] Cfg()
        {
            return File.ReadAllLines(Path.Combine(App.Dir, "LiteTrack.cfg"));
        }

        private static Color Pixel(App app, double lon, double lat)
        {
            // The flag's cloth is right of and above its point.
            Point p = Mtd.CoordsToMapPoint(World, -180, 90, 180, -90, lon, lat, true);
            // The flag is drawn in red, so a red pixel here means a POI is shown at that point.
            return App.Field<Bitmap>(app.Map, "Map").GetPixel(p.X + 6, p.Y - 5);
        }

        /// <summary>Taps the flag of a POI of the world map, centred as at start.</summary>
        private static void TapFlag(App app, double lon, double lat)
        {
            Point p = Mtd.CoordsToMapPoint(World, -180, 90, 180, -90, lon, lat, true);
            // Subtracting the centre and adding half the control size turns a bitmap point into a
            // control point. The extra −10 aims the tap up onto the flag above the point.
            app.Tap(app.Map, p.X - App.Field<int>(app.Map, "mapCX") + app.Map.Width / 2,
                p.Y - App.Field<int>(app.Map, "mapCY") + app.Map.Height / 2 - 10);
        }

        [Fact]
        public void SettingsAreSavedAndHoldAfterARestart()
        {
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", App.Sample);
            string[] saved;
            using (App app = new App())
            {
                app.Menu(3, 1);
                Settings s = app.Reader.SetupPanel;
                Assert.True(app.Reader.Controls.Contains(s));
                // These three taps at x = 17 tick the three checkboxes, which is why all three
                // flags are saved as True.
                foreach (int y in new[] { 34, 94, 154 }) app.Tap(app.Reader, 17, y);
                // One step of the stepper takes the sleep time from 0 to 30000 ms. The panel shows
                // it in seconds, as "30" after the restart.
                app.Tap(app.Reader, 314, 225);      // the sleep stepper's "+"
                App.Field<TextBox>(s, "tbZipcode").Text = "Rome";
                App.Field<TextBox>(s, "tbSms").Text = "+39123456";
                app.Bar(0);                         // OK
                Assert.False(app.Reader.Controls.Contains(s));
                saved = Cfg();
                // Line order: map, location, SMS number, sleep in ms, then the three flags.
                Assert.Equal(new[] { "default", "Rome", "+39123456", "30000", "True", "True", "True" }, saved);
                Assert.True(app.Map.usmsFlag);
                Assert.Equal("+39123456", app.Map.SMSDestNumber);
                Assert.Equal("Rome", app.Reader.Gadget.wLocation);
            }
            using (App app = new App(saved))
            {
                // With these settings, the restarted program is expected to start the GPS on its
                // own, without a menu pick.
                Assert.True(app.WaitFor(() => app.Status != "GPS off", 5000));
                app.Menu(3, 1);
                Settings s = app.Reader.SetupPanel;
                Assert.True(App.Field<CheckBox>(s, "cbUsm").Checked);
                Assert.Equal("30", App.Field<ValueSelector>(s, "vsSlp").Value);
                Assert.Equal("+39123456", App.Field<TextBox>(s, "tbSms").Text);
            }
        }

        [Fact]
        public void GpsSleepsAfterAFixAndWakesAfterThePeriod()
        {
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", App.Sample);
            // A sleep of 10000 ms with the first flag set makes the GPS sleep once it has a fix.
            using (App app = new App("default", "", "", "10000", "True", "False", "False"))
            {
                Assert.True(app.WaitFor(() => app.Status == "Sleeping", 20000));
                // GPS Start while asleep leaves the receiver's handlers subscribed once.
                app.Menu(0, 0);
                CustomGPS.Gps gps = App.Field<CustomGPS.Gps>(app.Reader, "gps");
                // Starting the GPS again while it sleeps must not subscribe a second time.
                // Otherwise each report would be handled twice.
                Assert.Single(App.Field<CustomGPS.LocationChangedEventHandler>(gps, "LocationChanged").GetInvocationList());
                Assert.True(app.WaitFor(() => app.Status != "Sleeping", 25000));
                // After waking for the period, the next fix must send it back to sleep.
                Assert.True(app.WaitFor(() => app.Status == "Sleeping", 20000));
            }
        }

        [Fact]
        public void DeletedPoiLeavesTheMapAndItsFile()
        {
            string lpf = Path.Combine(App.Docs, "SettingsPoi-del.lpf");
            Directory.CreateDirectory(App.Docs);
            // The second POI is written with commas as the decimal mark. It must still load at
            // −40.5, −20.25.
            File.WriteAllLines(lpf, new[] { "20 10 \"nopict\" \"Keep\"", "-40,5 -20,25 \"nopict\" \"Gone\"" });
            using (App app = new App())
            {
                app.Menu(1, 3);
                Control box = App.Field<Control>(app.Reader.Controls.OfType<FileBrowser>().First(), "box");
                // Choosing the file's row in the browser loads its POIs onto the map.
                app.Tap(box.Controls.Cast<Control>().First(r => App.Field<string>(r, "itext") == "SettingsPoi-del.lpf"), 5, 5);
                Assert.Equal(Color.Red.ToArgb(), Pixel(app, -40.5, -20.25).ToArgb());

                // Answering No keeps the POI: the file still has two lines, and the flag is still
                // red.
                App.Answer = "No";
                TapFlag(app, -40.5, -20.25);
                app.Tap(app.Reader.PoiPic, 395, 120);
                Assert.Equal(2, File.ReadAllLines(lpf).Length);
                Assert.Equal(Color.Red.ToArgb(), Pixel(app, -40.5, -20.25).ToArgb());

                App.Answer = "Yes";
                TapFlag(app, -40.5, -20.25);
                Assert.Equal("Gone", app.Reader.PoiPic.poi.Text);
                app.Tap(app.Reader.PoiPic, 395, 120);
                // Answering Yes removes the dialog from the reader. The file is rewritten without
                // the line, and only that flag disappears, while Keep stays red.
                Assert.Null(app.Reader.PoiPic.Parent);
                Assert.Equal(new[] { "20 10 \"nopict\" \"Keep\"" }, File.ReadAllLines(lpf));
                Assert.NotEqual(Color.Red.ToArgb(), Pixel(app, -40.5, -20.25).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), Pixel(app, 20, 10).ToArgb());
            }
        }

        [Fact]
        public void ABadSettingsFileGivesTheDefaults()
        {
            // "soon" cannot be read as a sleep time, so the whole file is rejected. Even the
            // readable map name, location and number fall back to defaults, and the flags stay
            // off.
            using (App app = new App("alps.lmf", "Rome", "123", "soon", "True", "True", "True"))
            {
                LITETRACKCFG cfg = App.Field<LITETRACKCFG>(app.Reader, "cfg");
                Assert.Equal(new LITETRACKCFG { Map = "default", Loc = "", Sms = "", Slp = 0 }, cfg);
                Assert.Equal("GPS off", app.Status);
                Assert.False(app.Map.usmsFlag);
            }
        }

        [Fact]
        public void APoiTypedWithADotIsSavedAndDrawnThereAndTextIsRefused()
        {
            using (App app = new App())
            {
                // Tapping 50 px in from the bottom-right corner opens the POI dialog with no fix,
                // so the coordinates are typed in.
                app.Tap(app.Map, app.Map.Width - 50, app.Map.Height - 50);
                POIPic pic = app.Reader.PoiPic;
                App.Field<TextBox>(pic, "desc").Text = "SettingsPoi dot";
                App.Field<TextBox>(pic, "lonbox").Text = "12.5x";
                App.Field<TextBox>(pic, "latbox").Text = "45.25";
                app.Tap(pic, 380, 230);             // Done
                Assert.Contains(App.Messages, m => m.Contains("Invalid lon/lat value"));
                // A coordinate with a stray letter is refused, and the dialog stays open for
                // correction.
                Assert.Same(app.Reader, pic.Parent);

                App.Field<TextBox>(pic, "lonbox").Text = "12.5";
                app.Tap(pic, 380, 230);
                string last = File.ReadAllLines(Path.Combine(App.Docs, "POI-default.lpf")).Last();
                Assert.EndsWith("\"nopict\" \"SettingsPoi dot\"", last);
                // The saved numbers are read back with Mtd.StringToDouble, so the check holds
                // whatever decimal mark the file uses.
                Assert.Equal(12.5, Mtd.StringToDouble(last.Split(' ')[0]));
                Assert.Equal(45.25, Mtd.StringToDouble(last.Split(' ')[1]));
                Assert.Equal(Color.Red.ToArgb(), Pixel(app, 12.5, 45.25).ToArgb());
            }
        }

        [Fact]
        public void PathsWithSlashesGivePlainNames()
        {
            Directory.CreateDirectory(App.Docs + @"\Pictures");
            using (App app = new App())
            {
                // mapName is set by reflection to a full path. GetMapID must give the bare file
                // name without its extension, and the folder must be the path's directory.
                typeof(TerrMap).GetField("mapName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(app.Map, Path.Combine(App.Dir, "Alps.lmf"));
                Assert.Equal("Alps", app.Map.GetMapID());
                Assert.Equal(App.Dir, app.Map.GetCurrentMapFolder());

                // The file browser walks up from the documents folder and down again.
                app.Menu(1, 3);
                FileBrowser fb = app.Reader.Controls.OfType<FileBrowser>().First();
                Control box = App.Field<Control>(fb, "box");
                // A tap on the bar goes up one folder from the documents folder.
                app.Tap(App.Field<Control>(fb, "bar"), 10, 10);
                Assert.Equal(@"\My Documents", App.Field<string>(box, "cFolder"));
                app.Tap(box.Controls.Cast<Control>().First(r => App.Field<string>(r, "itext") == "LiteTrack"), 5, 5);
                // The Pictures folder created at the start must be listed after going back down
                // into LiteTrack.
                Assert.Contains(box.Controls.Cast<Control>(), r => App.Field<string>(r, "itext") == "Pictures");
            }
        }
    }
}
