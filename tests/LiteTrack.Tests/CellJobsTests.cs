using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Custom;
using Xunit;

namespace LiteTrack.Tests
{
    /// <summary>
    /// The network services stand-in (stubs/Services), built once and started on a free loopback
    /// port with its own data files in a temporary folder.
    /// </summary>
    public sealed class Services : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "lt-services-" + Guid.NewGuid().ToString("N"));
        public string Url;
        private Process server;

        public Services()
        {
            Directory.CreateDirectory(Data);
            Run("dotnet", "build \"" + Path.Combine(App.Stubs(), "Services", "Services.csproj") + "\" -o \"" + Path.Combine(Data, "bin") + "\"");
        }

        private static void Run(string file, string args)
        {
            ProcessStartInfo si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(si))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>Starts the server on a free port with the data files as at first.</summary>
        public void Start()
        {
            File.WriteAllText(Path.Combine(Data, "cells.txt"), "12345,678,222,1,12.4964,41.9028\n");
            File.WriteAllText(Path.Combine(Data, "weather.txt"), "Rome|Today: sunny 28/17 C|Tomorrow: cloudy 25/16 C|Wind: W 12 km/h\n");
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Data, "bin", "Services.exe") + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("SERVICES_URL", Url);
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!Mtd.IsConnected(500) && DateTime.Now < end) System.Threading.Thread.Sleep(100);
        }

        public void Stop()
        {
            if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(); }
        }

        public void AddCell(string line)
        {
            File.AppendAllText(Path.Combine(Data, "cells.txt"), line + "\n");
        }

        public void Dispose()
        {
            Stop();
            Environment.SetEnvironmentVariable("SERVICES_URL", null);
            Environment.SetEnvironmentVariable("RADIO_CELL", null);
            try { Directory.Delete(Data, true); } catch { }
        }
    }

    public class CellJobsTests : IClassFixture<Services>
    {
        static readonly string[] CellOn = { "default", "Rome", "", "0", "False", "True", "False" };
        readonly Services services;

        public CellJobsTests(Services services)
        {
            this.services = services;
            services.Stop();
            services.Start();
            // Tools opens |DataDirectory|CellDB.lcf: the program's folder, as when it runs by itself.
            AppDomain.CurrentDomain.SetData("DataDirectory", App.Dir);
            File.Delete(Path.Combine(App.Dir, "CellDB.lcf"));
        }

        static DBCell Db()
        {
            DBCell db = new DBCell();
            db.InitConn("CellDB.lcf");
            return db;
        }

        static GPSDATA Data(App app) { return App.Field<GPSDATA>(app.Reader, "Data"); }

        static void Tools(App app) { app.Menu(3, 0); }

        static Tools ToolsPanel(App app) { return App.Field<Tools>(app.Reader, "ToolsPanel"); }

        // With cell lookup on and the GPS off, the serving cell is shown as MobileCell.
        [Fact]
        public void CellLookupShowsTheServingCellWithTheGpsOff()
        {
            Environment.SetEnvironmentVariable("RADIO_CELL", "12345,678,222,1");
            using (App app = new App(CellOn))
            {
                Assert.True(app.WaitFor(() => app.Status == "MobileCell", 12000));
                Assert.True(app.Map.CellUpdate);
                Assert.Equal(41.9028, Data(app).Lat, 4);
                Assert.Equal(12.4964, Data(app).Lon, 4);
            }
        }

        // An unknown cell is kept at 0,0; Update resolves it, Show lists the rows, Trim
        // deletes the rows still at 0,0.
        [Fact]
        public void ToolsUpdateShowAndTrimTheCellsDatabase()
        {
            Environment.SetEnvironmentVariable("RADIO_CELL", "777,1,222,1");
            using (App app = new App(CellOn))
            {
                Assert.Equal(0d, Db().GetCellLocation(777u).Y);
                Db().AddCell(888, 2, 222, 1, 0d, 0d);
                services.AddCell("777,1,222,1,9.19,45.4642");

                Tools(app);
                app.Tap(ToolsPanel(app), 240, 290);
                Assert.Equal(45.4642, Db().GetCellLocation(777u).Y, 4);
                Assert.Equal(0d, Db().GetCellLocation(888u).Y);

                app.Tap(ToolsPanel(app), 85, 290);
                DataGrid grid = ToolsPanel(app).Controls.OfType<DataGrid>().Single();
                Assert.Equal(2, ((DataView)grid.DataSource).Count);

                Tools(app);
                app.Tap(ToolsPanel(app), 395, 290);
                Assert.Equal(9.19, Db().GetCellLocation(1).X, 4);
                Assert.Equal(-999d, Db().GetCellLocation(888u).Y);
            }
        }

        // The weather page: the gadget's third page draws the forecast of the set location.
        [Fact]
        public void GadgetWeatherPageShowsTheForecastOfTheLocation()
        {
            using (App app = new App(CellOn))
            {
                app.Tap(app.Map, app.Map.Width - 35, 60);
                Assert.True(app.Reader.Gadget.Visible);
                for (int i = 0; i < 2; i++) app.Drag(app.Reader.Gadget, new Point(60, 120), new Point(180, 120));
                Assert.Equal(2, app.Reader.Gadget.iIndex);
                Assert.True(ForecastPixels(app) > 50);
            }
        }

        /// <summary>Light text pixels in the rows of the gadget where only forecast lines are drawn.</summary>
        static int ForecastPixels(App app)
        {
            using (Bitmap bmp = new Bitmap(240, 240))
            {
                app.Reader.Gadget.DrawToBitmap(bmp, new Rectangle(0, 0, 240, 240));
                int n = 0;
                for (int y = 74; y < 100; y++)
                    for (int x = 48; x < 234; x++)
                        if (bmp.GetPixel(x, y).GetBrightness() > 0.8f) n++;
                return n;
            }
        }

        // Update needs the connection: with the services stopped it says so and changes nothing.
        [Fact]
        public void UpdateWithoutTheServicesSaysCannotConnect()
        {
            Environment.SetEnvironmentVariable("RADIO_CELL", null);
            using (App app = new App(CellOn))
            {
                Db().AddCell(777, 1, 222, 1, 0d, 0d);
                services.AddCell("777,1,222,1,9.19,45.4642");
                services.Stop();
                Tools(app);
                app.Tap(ToolsPanel(app), 240, 290);
                Assert.Contains(App.Messages, m => m.Contains("Cannot connect to internet"));
                Assert.Equal(0d, Db().GetCellLocation(777u).Y);
            }
        }

        // NewCellInfo: a stored cell is shown from the database without asking the service; a
        // placeholder row is resolved in place once the service knows the cell; no cell from the
        // radio clears a shown cell position.
        [Fact]
        public void NewCellInfoUsesTheDatabaseFirstAndResolvesPlaceholders()
        {
            Environment.SetEnvironmentVariable("RADIO_CELL", "555,5,222,1");
            using (App app = new App(CellOn))
            {
                Assert.Equal(0d, Db().GetCellLocation(555u).Y);
                services.AddCell("555,5,222,1,2.3522,48.8566");
                App.Call(app.Reader, "NewCellInfo", true);
                Assert.Equal("MobileCell", app.Status);
                Assert.Equal(48.8566, Db().GetCellLocation(1).Y, 4);
                Assert.Equal(-999d, Db().GetCellLocation(2).Y);

                Environment.SetEnvironmentVariable("RADIO_CELL", "666,6,222,1");
                Db().AddCell(666, 6, 222, 1, 7.5d, 45.5d);
                services.Stop();
                App.Call(app.Reader, "NewCellInfo", true);
                Assert.Equal(45.5, Data(app).Lat, 4);

                Environment.SetEnvironmentVariable("RADIO_CELL", null);
                App.Call(app.Reader, "NewCellInfo", true);
                Assert.Equal("GPS off", app.Status);
                Assert.False(app.Map.CellUpdate);
            }
        }
    }
}
