// Stand-in for the phone's GPS driver (the CustomGPS receiver). It replays the NMEA file named by the
// setting GPS_NMEA_FILE, one fix a second, from its own thread after Open returns: GGA and RMC give
// time, position, altitude, speed in knots and heading; GSA the DOPs; GSV the satellites in view.
// Without a readable file it reports a device state of null. Close stops, Open again goes on where
// it stopped, and at the end of the file it falls silent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CustomGPS
{
    public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangedEventArgs args);
    public delegate void LocationChangedEventHandler(object sender, LocationChangedEventArgs args);

    public enum GpsServiceState { Off, On, StartingUp, ShuttingDown, Unknown }

    public class GpsDeviceState
    {
        public string FriendlyName;
        public GpsServiceState DeviceState;
        public GpsServiceState ServiceState;
    }

    public class DeviceStateChangedEventArgs : EventArgs
    {
        public GpsDeviceState DeviceState;
        public DeviceStateChangedEventArgs(GpsDeviceState state) { DeviceState = state; }
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public GpsPosition Position;
        public LocationChangedEventArgs(GpsPosition position) { Position = position; }
    }

    public class Satellite
    {
        public int Id, Azimuth, Elevation, SignalStrength;
    }

    public class GpsPosition
    {
        public double Latitude, Longitude;
        public float SeaLevelAltitude, EllipsoidAltitude, Heading, Speed;
        public float PositionDilutionOfPrecision, HorizontalDilutionOfPrecision, VerticalDilutionOfPrecision;
        public int SatellitesInViewCount;
        public DateTime Time;
        public bool LatitudeValid, LongitudeValid, SeaLevelAltitudeValid, EllipsoidAltitudeValid, HeadingValid,
            SpeedValid, SatellitesInViewCountValid, TimeValid, PositionDilutionOfPrecisionValid,
            HorizontalDilutionOfPrecisionValid, VerticalDilutionOfPrecisionValid;
        public Satellite[] Satellites;
        public Satellite[] GetSatellitesInView() { return Satellites; }
    }

    public class Gps
    {
        public event DeviceStateChangedEventHandler DeviceStateChanged;
        public event LocationChangedEventHandler LocationChanged;
        public bool Opened { get; private set; }

        // Each Open starts a replay thread with a new run number; a thread whose number is no
        // longer current stops, so Close never waits for it.
        private int run;
        private readonly object sync = new object();
        private StreamReader reader;
        private string file;
        // A GGA or RMC that begins the next fix, read while finishing the current one.
        private string pending;
        private DateTime date = DateTime.UtcNow.Date;

        public void Open()
        {
            if (Opened) return;
            Opened = true;
            Thread t = new Thread(Replay);
            t.IsBackground = true;
            t.Start(++run);
        }

        public void Close()
        {
            Opened = false;
            run++;
        }

        private void Replay(object number)
        {
            int me = (int)number;
            // One fix a second; the first also waits, so the caller has subscribed by then.
            Thread.Sleep(1000);
            if (me != run) return;
            GpsDeviceState state = null;
            lock (sync)
            {
                if (reader == null)
                {
                    file = Environment.GetEnvironmentVariable("GPS_NMEA_FILE");
                    try { reader = new StreamReader(file); }
                    catch { reader = null; }
                }
                if (reader != null)
                    state = new GpsDeviceState { FriendlyName = "NMEA replay\n" + Path.GetFileName(file),
                        DeviceState = GpsServiceState.On, ServiceState = GpsServiceState.On };
            }
            try { if (DeviceStateChanged != null) DeviceStateChanged(this, new DeviceStateChangedEventArgs(state)); }
            catch (Exception) when (me != run) { return; }
            if (state == null) return;

            while (me == run)
            {
                GpsPosition pos;
                lock (sync)
                {
                    if (me != run) return;
                    pos = ReadFix();
                }
                if (pos == null) return;
                // A fix delivered while the receiver is being closed may find its listener gone:
                // it is dropped, as the events that come after Close are.
                try { if (LocationChanged != null) LocationChanged(this, new LocationChangedEventArgs(pos)); }
                catch (Exception) when (me != run) { return; }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Reads the sentences of one fix: it ends where a second GGA or RMC begins the next one.
        /// Null at the end of the file.
        /// </summary>
        private GpsPosition ReadFix()
        {
            GpsPosition pos = null;
            bool gga = false, rmc = false;
            string tod = "";
            List<Satellite> sats = null;
            string line;
            while ((line = pending ?? reader.ReadLine()) != null)
            {
                pending = null;
                int star = line.IndexOf('*');
                string[] f = (star >= 0 ? line.Substring(0, star) : line).Trim().Split(',');
                if (f[0].Length != 6 || f[0][0] != '$') continue;
                string type = f[0].Substring(3);
                if ((type == "GGA" && gga) || (type == "RMC" && rmc))
                {
                    pending = line;
                    break;
                }
                if (pos == null) pos = new GpsPosition();
                switch (type)
                {
                    case "GGA":
                        gga = true;
                        if (Field(f, 1) != "") tod = Field(f, 1);
                        if (Field(f, 6) != "" && Field(f, 6) != "0") SetPosition(pos, f, 2);
                        float alt;
                        if (Number(Field(f, 9), out alt))
                        {
                            float sep;
                            Number(Field(f, 11), out sep);
                            pos.SeaLevelAltitude = alt;
                            pos.EllipsoidAltitude = alt + sep;
                            pos.SeaLevelAltitudeValid = pos.EllipsoidAltitudeValid = true;
                        }
                        break;
                    case "RMC":
                        rmc = true;
                        if (Field(f, 1) != "") tod = Field(f, 1);
                        string d = Field(f, 9);
                        if (d.Length == 6)
                            date = new DateTime(2000 + int.Parse(d.Substring(4, 2)), int.Parse(d.Substring(2, 2)),
                                                int.Parse(d.Substring(0, 2)), 0, 0, 0, DateTimeKind.Utc);
                        if (Field(f, 2) != "A") break;
                        SetPosition(pos, f, 3);
                        pos.SpeedValid = Number(Field(f, 7), out pos.Speed);
                        pos.HeadingValid = Number(Field(f, 8), out pos.Heading);
                        break;
                    case "GSA":
                        pos.PositionDilutionOfPrecisionValid = Number(Field(f, 15), out pos.PositionDilutionOfPrecision);
                        pos.HorizontalDilutionOfPrecisionValid = Number(Field(f, 16), out pos.HorizontalDilutionOfPrecision);
                        pos.VerticalDilutionOfPrecisionValid = Number(Field(f, 17), out pos.VerticalDilutionOfPrecision);
                        break;
                    case "GSV":
                        if (sats == null) sats = new List<Satellite>();
                        float n;
                        if (Number(Field(f, 3), out n))
                        {
                            pos.SatellitesInViewCount = (int)n;
                            pos.SatellitesInViewCountValid = true;
                        }
                        for (int i = 4; i + 3 < f.Length; i += 4)
                        {
                            float id, el, az, snr;
                            if (!Number(f[i], out id)) continue;
                            Number(f[i + 1], out el);
                            Number(f[i + 2], out az);
                            Number(f[i + 3], out snr);
                            sats.Add(new Satellite { Id = (int)id, Elevation = (int)el, Azimuth = (int)az, SignalStrength = (int)snr });
                        }
                        break;
                }
            }
            if (pos == null) return null;
            if (sats != null) pos.Satellites = sats.ToArray();
            if (tod.Length >= 6)
            {
                pos.Time = date.AddHours(int.Parse(tod.Substring(0, 2))).AddMinutes(int.Parse(tod.Substring(2, 2)))
                               .AddSeconds(double.Parse(tod.Substring(4), CultureInfo.InvariantCulture));
                pos.TimeValid = true;
            }
            return pos;
        }

        // Latitude ddmm.mmmm,N/S then longitude dddmm.mmmm,E/W from field i on.
        private static void SetPosition(GpsPosition pos, string[] f, int i)
        {
            double lat, lon;
            if (!double.TryParse(Field(f, i), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) ||
                !double.TryParse(Field(f, i + 2), NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) return;
            pos.Latitude = Math.Floor(lat / 100) + (lat % 100) / 60;
            if (Field(f, i + 1) == "S") pos.Latitude = -pos.Latitude;
            pos.Longitude = Math.Floor(lon / 100) + (lon % 100) / 60;
            if (Field(f, i + 3) == "W") pos.Longitude = -pos.Longitude;
            pos.LatitudeValid = pos.LongitudeValid = true;
        }

        private static string Field(string[] f, int i)
        {
            return i < f.Length ? f[i] : "";
        }

        private static bool Number(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
