/*
 * Runs the program end to end through the App harness. Each test either sets the GPS_NMEA_FILE
 * environment variable or passes a file to App.Receiving, then picks menu entries, taps, drags or
 * sends keys. It then polls the status text, map fields and written files with WaitFor until a
 * deadline. Environment variables are process-wide, so a value set here stays for later App
 * instances in the same run unless it is cleared, as the battery variables are. The last test
 * bypasses the replay and feeds hand-built GpsPosition reports straight into GPSReader's handler
 * through Fix and Report.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CustomGPS;
using Xunit;

namespace LiteTrack.Tests
{
    /// <summary>
    /// The program with the GPS stand-in replaying stubs/sample.nmea, and the rules of GPSReader
    /// it rests on.
    /// </summary>
    public class PhoneJobsTests
    {
        /// <summary>
        /// Gives the GPSDATA of the map control, which is what the map draws from. The last test
        /// reads the reader's own Data field instead.
        /// </summary>
        private static GPSDATA MapData(App app) { return App.Field<GPSDATA>(app.Map, "GpsData"); }

        [Fact]
        public void GpsOnSearchesThenReceivesAndTheMarkFollowsTheFixesUntilStopped()
        {
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", App.Sample);
            using (App app = new App())
            {
                app.Menu(0, 0);
                Assert.True(app.WaitFor(() => app.Status == "Searching", 4000));
                // Searching must appear within 4 s, but the replay needs longer to yield a fix, so
                // Receiving gets 12 s.
                Assert.True(app.WaitFor(() => app.Status == "Receiving", 12000));
                double lat = MapData(app).Lat;
                Assert.InRange(lat, 41.88, 41.90);
                // The sample starts near 41.89. A different latitude within 3 s shows that later
                // fixes keep moving the mark, not just the first one.
                Assert.True(app.WaitFor(() => MapData(app).Lat != lat, 3000));
                app.Menu(0, 1);
                Assert.Equal("GPS off", app.Status);
                // Stopping takes effect at once: the status needs no wait, and ValidUpdate false
                // means the map no longer treats its data as current.
                Assert.False(app.Map.ValidUpdate);
            }
        }

        [Fact]
        public void GpsOnWithoutAReadableFileShowsNoDevice()
        {
            // An unopenable file makes the start fail, so the status settles on "No device" rather
            // than passing through Receiving.
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", "/nonexistent/none.nmea");
            using (App app = new App())
            {
                app.Menu(0, 0);
                Assert.True(app.WaitFor(() => app.Status == "No device", 4000));
            }
        }

        [Fact]
        public void SatelliteChartShowsTheSatellitesAndATapShowsOne()
        {
            // The sample walk with satellite 5's signal changing from fix to fix; the count stays 9.
            string nmea = Path.GetTempFileName();
            // n counts only the lines that start with the GSV prefix, because && skips n++ for all
            // other lines. So n++ % 2 == 1 holds for the 2nd, 4th, 6th… such line, and only those
            // get the replacement. For example, the prefix lines at n = 0, 1, 2 are kept, changed,
            // kept.
            int n = 0;
            File.WriteAllLines(nmea, File.ReadLines(App.Sample)
                .Select(l => l.StartsWith("$GPGSV,3,1,09") && n++ % 2 == 1 ? l.Replace("048,44", "048,12") : l));
            using (App app = App.Receiving(nmea))
            {
                app.Menu(0, 2);
                SatsMap chart = App.Field<SatsMap>(app.Reader, "SatMap");
                Assert.True(chart.Visible);
                // First wait for all 9 satellites, then for the first one's signal to change.
                // Together these show the chart is refreshed per fix, not built once.
                Assert.True(app.WaitFor(() => App.Field<Satellite[]>(chart, "Sats").Length == 9, 3000));
                int signal = App.Field<Satellite[]>(chart, "Sats")[0].SignalStrength;
                Assert.True(app.WaitFor(() => App.Field<Satellite[]>(chart, "Sats")[0].SignalStrength != signal, 3000));
                // Pumping lets the chart repaint, so Locs and Sats describe the same drawing
                // before the tap.
                app.Pump(200);
                Rectangle[] locs = App.Field<Rectangle[]>(chart, "Locs");
                Satellite s = App.Field<Satellite[]>(chart, "Sats")[0];
                // A tap 13 px inside the first satellite's rectangle must hit that satellite. s is
                // read just before so that the expected text matches what is drawn.
                app.Tap(chart, locs[0].X + 13, locs[0].Y + 13);
                // Only the label text before " (" is compared, so the label must contain " (" or
                // Substring fails.
                Assert.Equal("SatID: " + s.Id + "\nAzimuth: " + s.Azimuth + "\nElevation: " + s.Elevation + "\nSignal: " + s.SignalStrength,
                    App.Field<Custom.CustomLabel>(chart, "satInfo").Text.Substring(0, App.Field<Custom.CustomLabel>(chart, "satInfo").Text.IndexOf(" (")));
            }
            File.Delete(nmea);
        }

        [Fact]
        public void GpsDataPageShowsTheSamplesValues()
        {
            using (App app = App.Receiving(App.Sample))
            {
                // This menu entry turns on the data page, which InfoFlag reports. The values come
                // from whichever fix is current, so the checks use ranges.
                app.Menu(0, 3);
                Assert.True(app.Map.InfoFlag);
                GPSDATA d = MapData(app);
                Assert.Equal(9, d.Sats);
                Assert.InRange(d.DOP, 1.7f, 2.1f);
                Assert.InRange(d.Spd, 15f, 20f);
                Assert.InRange(d.Alt, 75f, 80f);
                Assert.Contains("09:30:", d.Time);
                // The GMT line, the tenth, is the time of day whatever the length of the date.
                Bitmap page = (Bitmap)app.Map.Image;
                using (Bitmap want = new Bitmap(page.Width, page.Height))
                using (Graphics g = Graphics.FromImage(want))
                using (Font f = new Font("Tahoma", 13f, FontStyle.Bold | FontStyle.Italic))
                {
                    g.Clear(Color.White);
                    // Nine newlines put the time on the tenth line. It is drawn in the page's font
                    // at x = width/2 − 10, y = 10, so only that line is dark in want.
                    g.DrawString(new string('\n', 9) + DateTime.Parse(d.Time).ToLongTimeString(), f, Brushes.Black, page.Width / 2 - 10, 10);
                    // Starting at column width/2 − 10 skips the labels drawn on the left of the
                    // page. A dark pixel of want counts as missing when the page's pixel there has
                    // brightness 0.4 or more.
                    AssertDrawn(want, page, page.Width / 2 - 10, 0.4f);
                }
            }
        }

        [Fact]
        public void NewPoiWithAPictureIsSaved()
        {
            using (App app = App.Receiving(App.Sample))
            {
                // A tap 40 px in from the map's bottom-right corner opens the POI dialog inside
                // the reader.
                app.Tap(app.Map, app.Map.Width - 40, app.Map.Height - 40);
                Custom.POIPic dlg = app.Reader.PoiPic;
                Assert.True(app.Reader.Controls.Contains(dlg));
                app.Tap(dlg, 380, 130);
                Assert.Contains(App.Messages, m => m.Contains("Picture acquired!"));
                // Saving the POI is expected to take this temporary picture into
                // Pictures\POI-default, so the file must be gone afterwards.
                string shot = dlg.poi.Pict;
                Assert.True(File.Exists(shot));
                App.Field<TextBox>(dlg, "desc").Text = "Colosseum";
                app.Tap(dlg, 380, 230);
                Assert.False(app.Reader.Controls.Contains(dlg));
                // The POI line is appended, so the new entry is the file's last line, and it ends
                // with the quoted description.
                string last = File.ReadAllLines(App.Docs + @"\POI-default.lpf").Last();
                Assert.Contains(@"\Pictures\POI-default", last);
                Assert.EndsWith("\"Colosseum\"", last);
                Assert.False(File.Exists(shot));
            }
        }

        [Fact]
        public void GadgetFollowsTheHeadingChangesPageOnSwipeShowsTheDeviceAndClosesOnTap()
        {
            using (App app = App.Receiving(App.Sample))
            {
                GadgetBox gadget = app.Reader.Gadget;
                // A tap at the right edge, 80 px down, opens the gadget.
                app.Tap(app.Map, app.Map.Width - 35, 80);
                Assert.True(gadget.Visible);
                // The needle must reach exactly the heading held in the map's data, not just move.
                Assert.True(app.WaitFor(() => App.Field<double>(gadget, "NeedleHead") == MapData(app).Head && MapData(app).Head != -999, 3000));
                app.Drag(gadget, new Point(40, 120), new Point(200, 120));
                // A rightward drag takes the page index from 0 to 1. Each of the two leftward
                // drags that follow adds one, reaching 3.
                Assert.Equal(1, gadget.iIndex);
                app.Drag(gadget, new Point(200, 120), new Point(40, 120));
                app.Drag(gadget, new Point(200, 120), new Point(40, 120));
                Assert.Equal(3, gadget.iIndex);
                // Entered from the weather page, whose timer ticks every two minutes.
                app.Drag(gadget, new Point(200, 120), new Point(40, 120));
                app.Drag(gadget, new Point(40, 120), new Point(200, 120));
                // Leaving page 3 and coming back returns index 3.
                Assert.Equal(3, gadget.iIndex);
                // A non-zero OldResult within 5 s shows page 3 fills its result when entered, not
                // only on its slow timer.
                Assert.True(app.WaitFor(() => App.Field<ulong>(gadget, "OldResult") != 0, 5000));
                // Phone key 2 shows the map page again and reopens the gadget on this page.
                System.Threading.Thread idle = App.Field<System.Threading.Thread>(gadget, "ThIdle");
                app.Key((Keys)194);
                Assert.True(app.WaitFor(() => !idle.IsAlive, 2000));
                Assert.True(app.WaitFor(() => App.Field<ulong>(gadget, "OldResult") != 0, 5000));
                // The memory panel stays between the paints that redraw it.
                using (Bitmap shot = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(shot))
                    for (int i = 0; i < 4; i++)
                    {
                        app.Pump(700);
                        // CopyFromScreen reads the real screen, so the gadget must be shown and
                        // uncovered. One pixel of the memory panel is sampled four times, 700 ms
                        // apart, and must never be black.
                        g.CopyFromScreen(gadget.PointToScreen(new Point(150, 100)), Point.Empty, shot.Size);
                        Assert.NotEqual(Color.Black.ToArgb(), shot.GetPixel(0, 0).ToArgb());
                    }
                GadgetBox.SYSTEM_POWER_STATUS_EX2 pow = App.Field<GadgetBox.SYSTEM_POWER_STATUS_EX2>(gadget, "SystemPowerStatusEx2");
                // The status read with no override variables set must show a full battery, a
                // four-digit voltage and a three-digit temperature.
                Assert.Equal(100, pow.BatteryLifePercent);
                Assert.InRange(pow.BatteryVoltage, 1000u, 9999u);
                Assert.InRange(pow.BatteryTemperature, 100u, 999u);
                // A battery at 0.5°C draining 150 mA: the values column reads so.
                Environment.SetEnvironmentVariable("BATTERY_TEMP", "5");
                Environment.SetEnvironmentVariable("BATTERY_CURRENT", "-150");
                // The gadget re-reads the power status on its own, so the test waits up to 8 s for
                // the overridden temperature of 5 to arrive.
                Assert.True(app.WaitFor(() => pow.BatteryTemperature == 5, 8000));
                app.Pump(300);
                using (Bitmap shot = new Bitmap(85, 50))
                using (Bitmap want = new Bitmap(85, 50))
                using (Graphics g = Graphics.FromImage(shot))
                using (Graphics w = Graphics.FromImage(want))
                using (Font f = new Font("Tahoma", 7, FontStyle.Bold))
                using (Brush b = new SolidBrush(Color.FromArgb(60, 60, 60)))
                {
                    // An 85×50 area at (150, 130) of the gadget holds the values column. It is
                    // compared with the four expected lines drawn in Tahoma 7 bold on Lavender.
                    // The threshold of 0.6 tolerates antialiasing better than the data-page check.
                    g.CopyFromScreen(gadget.PointToScreen(new Point(150, 130)), Point.Empty, shot.Size);
                    w.Clear(Color.Lavender);
                    w.DrawString("100%\n-150mA\n4.150V\n0.5°C", f, b, 0, 0);
                    AssertDrawn(want, shot, 0, 0.6f);
                }
                // Clearing the overrides keeps later App instances in this process on the normal
                // readings.
                Environment.SetEnvironmentVariable("BATTERY_TEMP", null);
                Environment.SetEnvironmentVariable("BATTERY_CURRENT", null);
                // A tap in the middle of the gadget closes it.
                app.Tap(gadget, 120, 120);
                Assert.False(gadget.Visible);
            }
        }

        [Fact]
        public void PositionGoesBySmsToTheSetNumber()
        {
            string outbox = Path.Combine(App.Dir, "SmsOutbox.txt");
            // The outbox is removed first, so its text can only come from this run.
            File.Delete(outbox);
            // The seven strings are the settings in the line order of LiteTrack.cfg: map,
            // location, SMS number, sleep in milliseconds, then three flags.
            using (App app = App.Receiving(App.Sample, "default", "", "5551234", "0", "True", "False", "False"))
            {
                App.Answer = "OK";
                // A tap at the right edge, 147 px down, is the SMS button. The outbox must then
                // hold the recipient and the current longitude.
                app.Tap(app.Map, app.Map.Width - 35, 147);
                Assert.Contains("To: 5551234\nMy GPS location is\nLongitude: " + MapData(app).Lon, File.ReadAllText(outbox));
            }
        }

        [Fact]
        public void SmsIsRefusedWithoutANumberOrAFix()
        {
            string outbox = Path.Combine(App.Dir, "SmsOutbox.txt");
            File.Delete(outbox);
            using (App app = App.Receiving(App.Sample))
            {
                // Default settings have no recipient, so the send stops before any fix is checked.
                app.Tap(app.Map, app.Map.Width - 35, 147);
                Assert.Contains(App.Messages, m => m.Contains("Recipient number has not been set"));
            }
            // Here a number is set, but the GPS is never started, so there is no fix to send.
            using (App app = new App("default", "", "5551234", "0", "False", "False", "False"))
            {
                app.Tap(app.Map, app.Map.Width - 35, 147);
                Assert.Contains(App.Messages, m => m.Contains("No GPS location info to send"));
            }
            // Neither refusal may write the outbox.
            Assert.False(File.Exists(outbox));
        }

        [Fact]
        public void KeyButtonAndPhoneKey3ToggleTheKeyboardAndPhoneKey2ReturnsToTheMap()
        {
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", App.Sample);
            using (App app = new App())
            {
                app.Tap(app.Map, app.Map.Width - 40, app.Map.Height - 40);
                // With the POI dialog open, the bar tap at x = 360 turns the input panel on, and
                // the phone key turns it off again.
                app.Bar(360);
                Assert.True(app.Reader.sip.Enabled);
                app.Key((Keys)195);
                Assert.False(app.Reader.sip.Enabled);
                app.Tap(app.Reader.PoiPic, 380, 310);
                // The menu entry replaces the map, and the phone key must bring it back.
                app.Menu(0, 2);
                Assert.False(app.Map.Visible);
                app.Key((Keys)194);
                Assert.True(app.Map.Visible);
            }
        }

        /// <summary>
        /// At most a tenth of the dark pixels of want, from column x0 on, are at or above the
        /// given brightness in got.
        /// </summary>
        private static void AssertDrawn(Bitmap want, Bitmap got, int x0, float light)
        {
            // Only pixels that are dark in want (brightness under 0.4) are counted. got must be at
            // least as large as want, or GetPixel throws.
            int dark = 0, differ = 0;
            for (int y = 0; y < want.Height; y++)
                for (int x = x0; x < want.Width; x++)
                    if (want.GetPixel(x, y).GetBrightness() < 0.4f)
                    {
                        dark++;
                        if (got.GetPixel(x, y).GetBrightness() >= light) differ++;
                    }
            // dark / 10 uses integer division. With 95 dark pixels, up to 9 may differ; with fewer
            // than 10 dark pixels, none may. With none at all, the check passes.
            Assert.InRange(differ, 0, dark / 10);
        }

        private static GpsPosition Fix(int second, float pdop, Satellite[] sats)
        {
            // Only time, PDOP, position and speed are marked valid. second gives each report its
            // own time, and sats may be null to stand for no satellite list.
            return new GpsPosition {
                Time = new DateTime(2024, 5, 18, 9, 30, second, DateTimeKind.Utc), TimeValid = true,
                PositionDilutionOfPrecision = pdop, PositionDilutionOfPrecisionValid = true,
                Latitude = 41.89, LatitudeValid = true, Longitude = 12.49, LongitudeValid = true,
                Speed = 10f, SpeedValid = true, Satellites = sats };
        }

        private static void Report(App app, GpsPosition pos)
        {
            // The private handler is called directly on the test thread with a null sender. Its
            // effects can therefore be checked right after the call, with no waiting.
            App.Call(app.Reader, "gps_LocationChanged", null, new LocationChangedEventArgs(pos));
        }

        // GPSReader's rules for a report: the first time only seeds, a repeated time is dropped, a
        // PDOP at MAXDOP (5) keeps the position out, no satellite list means searching, knots turn
        // into km/h, and reports after Stop are ignored.
        [Fact]
        public void ReportRulesTimeMaxDopSatellitesAndKnots()
        {
            string empty = Path.GetTempFileName();
            // An empty replay file lets the GPS start but delivers no fixes, so only the hand-made
            // reports reach the reader.
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", empty);
            Satellite[] sats = { new Satellite { Id = 5, Azimuth = 48, Elevation = 62, SignalStrength = 40 } };
            using (App app = new App())
            {
                app.Menu(0, 0);
                // Pumping for 1.5 s lets the start settle before reports arrive.
                app.Pump(1500);
                Report(app, Fix(0, 2f, sats));
                Assert.Equal("Searching", app.Status);
                Report(app, Fix(0, 2f, sats));
                Assert.Equal("Searching", app.Status);
                // A PDOP of exactly 5 keeps the position out, but the DOP is still stored, as the
                // next check shows.
                Report(app, Fix(1, 5f, sats));
                Assert.Equal("Searching", app.Status);
                Assert.Equal(5f, App.Field<GPSDATA>(app.Reader, "Data").DOP);
                Report(app, Fix(2, 4.9f, null));
                Assert.Equal("Searching", app.Status);
                Report(app, Fix(3, 4.9f, sats));
                Assert.Equal("Receiving", app.Status);
                // 10 knots × 1.852 = 18.52 km/h, compared to 3 decimal places.
                Assert.Equal(18.52f, App.Field<GPSDATA>(app.Reader, "Data").Spd, 3);
                Assert.Equal(41.89, App.Field<GPSDATA>(app.Reader, "Data").Lat);
                app.Menu(0, 1);
                // Once the GPS is stopped, the report at second 4 must not bring the status back.
                Report(app, Fix(4, 2f, sats));
                Assert.Equal("GPS off", app.Status);
            }
            File.Delete(empty);
        }
    }
}
