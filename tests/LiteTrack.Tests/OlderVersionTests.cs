/*
 * Makes GPSRead, GPSReader, ButtonBar and TerrMap directly, outside any running App, and feeds
 * them plain values. Private event handlers are run with App.Call, and private fields are read or
 * set with App.Field. Recording and Fix put a TerrMap on the default map and give it positions,
 * and Boxes runs an action while a timer answers the message boxes it opens. Each test deletes the
 * files it makes in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CustomGPS;
using Xunit;

namespace LiteTrack.Tests
{
    /// <summary>
    /// The older version's classes, which nothing starts, driven directly on plain input.
    /// </summary>
    public class OlderVersionTests
    {
        [Fact]
        public void GpsReadKeepsReadingsWithNoHandlerAttached()
        {
            GPSRead gps = new GPSRead();
            GpsPosition pos = new GpsPosition { Latitude = 45.5, LatitudeValid = true };
            // The handlers are called with a null sender, and nothing is attached to gps's events,
            // so the values must still be kept.
            App.Call(gps, "gps_LocationChanged", null, new LocationChangedEventArgs(pos));
            App.Call(gps, "gps_DeviceStateChanged", null,
                new DeviceStateChangedEventArgs(new GpsDeviceState { FriendlyName = "NMEA replay" }));
            Assert.Equal(45.5.ToString(), gps.Latitude);
            Assert.Equal("NMEA replay", gps.GPSDevice);
        }

        [Fact]
        public void ReaderReceivesAgainWhenTheSameSatellitesReturn()
        {
            Directory.CreateDirectory(App.Docs);
            string cfg = Path.Combine(App.Docs, "LiteTrack.cfg");
            // The reader is made only after this three-line cfg is in App.Docs. The cfg is deleted
            // afterwards.
            File.WriteAllLines(cfg, new[] { "False", "True", "" });
            try
            {
                using (Form form = new Form())
                {
                    Custom.GPSReader reader = new Custom.GPSReader();
                    form.Controls.Add(reader);
                    form.Show();
                    GPSRead gps = App.Field<GPSRead>(reader, "gps");
                    gps.Latitude = 45.5.ToString();
                    gps.Longitude = 9.5.ToString();
                    gps.Heading = "0";
                    gps.PositionPrecision = "1";
                    Satellite[] sats = { new Satellite { Id = 1 }, new Satellite { Id = 2 }, new Satellite { Id = 3 } };
                    // Sets the satellites, with an empty count for null, then runs the position
                    // handler and returns the status text. Each case calls it twice, and only the
                    // second call is checked.
                    Func<Satellite[], string> fix = s =>
                    {
                        gps.Satellites = s;
                        gps.SatellitesCount = s == null ? "" : s.Length.ToString();
                        App.Call(reader, "gps_PositionUpdated", gps, EventArgs.Empty);
                        return reader.GPSStatus.Text.Trim();
                    };
                    fix(sats);
                    Assert.Equal("Receiving", fix(sats));
                    Assert.Equal("Searching", fix(null));
                    fix(sats);
                    Assert.Equal("Receiving", fix(sats));
                }
            }
            finally { File.Delete(cfg); }
        }

        [Fact]
        public void ButtonBarPaintsBeforeAnyResize()
        {
            // The bar is drawn at the size it has when made. The test passes if drawing throws
            // nothing.
            using (Custom.ButtonBar bar = new Custom.ButtonBar())
            using (Bitmap bmp = new Bitmap(bar.Width, bar.Height))
                bar.DrawToBitmap(bmp, new Rectangle(0, 0, bar.Width, bar.Height));
        }

        [Fact]
        public void RecordingSavesEveryFiftyPoints()
        {
            Custom.TerrMap map = Recording(45.5, 9.5);
            string ltf = App.Field<string>(map, "ltf");
            try
            {
                for (int i = 1; i < 50; i++) Fix(map, 45.5 + i * 0.0001, 9.5);
                // The starting fix and 49 more make 50 points. The file holds four lines before
                // them, and all 50 are written while recording is still on.
                Assert.Equal(4 + 50, File.ReadAllLines(ltf).Length);
            }
            finally { File.Delete(ltf); map.Dispose(); }
        }

        [Fact]
        public void TrackBitmapGrowsLeftAndUpAtOnce()
        {
            Custom.TerrMap map = Recording(45.5, 9.5);
            try
            {
                // 10 px east of the start, then a point near both the left and the top edge.
                Fix(map, 45.5, 9.501);
                // The last point's offset from the start dot in the bitmap; it should stay the
                // same after the bitmap grows.
                int x = App.Field<int>(map, "bmpX") - App.Field<int>(map, "bmpSX");
                int y = App.Field<int>(map, "bmpY") - App.Field<int>(map, "bmpSY");
                // About 135 px west of and above the start, at 10 px per 0.001°, so the bitmap
                // grows left and up in one step. The old black track must move with the start.
                Fix(map, 45.5135, 9.4865);
                Bitmap bmp = App.Field<Bitmap>(map, "Bmp");
                Assert.Equal(Color.Black.ToArgb(),
                    bmp.GetPixel(App.Field<int>(map, "bmpSX") + x, App.Field<int>(map, "bmpSY") + y).ToArgb());
            }
            finally { File.Delete(App.Field<string>(map, "ltf")); map.Dispose(); }
        }

        [Fact]
        public void TrackWithAFarJumpLoadsToTheBitmap()
        {
            Custom.TerrMap map = Recording(45.5, 9.5);
            try
            {
                // 500 px east: more than one growth step of the track bitmap.
                Fix(map, 45.5, 9.55);
                // StopTracking opens a message box, so it runs inside Boxes.
                Boxes(map.StopTracking);
                map.LoadTrackToBmp(false);
                Assert.True(map.BmpFlag);
                // After loading, the last point lies more than 120 px inside the bitmap's right
                // edge.
                Assert.True(App.Field<int>(map, "bmpX") < App.Field<Bitmap>(map, "Bmp").Width - 120);
            }
            finally { File.Delete(App.Field<string>(map, "ltf")); map.Dispose(); }
        }

        /// <summary>Starts recording on the default map at a fix; the message box is answered.</summary>
        private static Custom.TerrMap Recording(double lat, double lon)
        {
            Custom.TerrMap map = new Custom.TerrMap();
            map.LoadMap("default");
            // The map is given a position before StartTracking, so recording begins at this fix.
            Fix(map, lat, lon);
            Boxes(map.StartTracking);
            return map;
        }

        private static void Fix(Custom.TerrMap map, double lat, double lon)
        {
            // Latitude and longitude go first, as strings in the current culture.
            map.Update(new[] { lat.ToString(), lon.ToString(), "0", "0", "0", "1", "1", "1", "3", "" });
        }

        private static void Boxes(Action action)
        {
            // A Forms timer ticks through the message loop that a modal box runs, so AnswerBoxes
            // can close each box while action is blocked in it.
            using (Timer t = new Timer { Interval = 100 })
            {
                t.Tick += App.AnswerBoxes;
                t.Start();
                action();
            }
        }
    }
}
