/*
 * Wraps a Gps object and copies its latest device state and position into public string fields,
 * raising GPSStateUpdated or PositionUpdated after each copy with the original sender and args.
 * Start attaches both handlers and opens the device, while Stop detaches them, closes it and
 * blanks every field. Each handler first clears its own group of fields, so any value the newest
 * report does not flag as valid reads as an empty string rather than a stale one. DegreesMinSec is
 * a separate static helper that formats an angle as text.
 */
using System;
using CustomGPS;

namespace CustomGPS
{
    public class GPSRead
    {
        public event System.EventHandler GPSStateUpdated;
        public event System.EventHandler PositionUpdated;
        /// <summary>
        /// Null until a position with a valid satellites-in-view count arrives, and reset to null
        /// at the start of every location update.
        /// </summary>
        public Satellite[] Satellites;
        public string GPSDevice = "";
        public string GPSDeviceState = "";
        public string GPSServiceState = "";
        public string Latitude = "";
        public string Longitude = "";
        public string SeaAltitude = "";
        public string EllipsoidAltitude = "";
        public string Heading = "";
        public string Speed = "";
        public string PositionPrecision = "";
        public string HorizontalPrecision = "";
        public string VerticalPrecision = "";
        public string Time = "";
        public string SatellitesCount = "";
        /// <summary>
        /// Created once in the constructor and reused across Start and Stop cycles.
        /// </summary>
        private Gps gps = null;

        public GPSRead()
        {
            gps = new Gps();
        }

        /// <summary>
        /// Only the three device-state fields are replaced here, so position fields keep their last
        /// values.
        /// </summary>
        private void gps_DeviceStateChanged(System.Object sender, DeviceStateChangedEventArgs args)
        {
            GpsDeviceState gpsdevicestate = args.DeviceState;
            this.ClearDeviceStateData();
            this.GPSDevice = gpsdevicestate.FriendlyName;
            this.GPSDeviceState = gpsdevicestate.DeviceState.ToString();
            this.GPSServiceState = gpsdevicestate.ServiceState.ToString();
            if (GPSStateUpdated != null)
                GPSStateUpdated(sender, args);

        }

        private void gps_LocationChanged(System.Object sender, LocationChangedEventArgs args)
        {
            GpsPosition gpsposition = args.Position;
            // Clearing first means a field missing from this report shows as blank, not as the
            // previous fix's value.
            this.ClearLocationData();         
            if ((gpsposition.LatitudeValid))
                this.Latitude = gpsposition.Latitude.ToString();
            if ((gpsposition.LongitudeValid))
                this.Longitude = gpsposition.Longitude.ToString();
            if ((gpsposition.SeaLevelAltitudeValid))
                this.SeaAltitude = gpsposition.SeaLevelAltitude.ToString();
            if ((gpsposition.EllipsoidAltitudeValid))
                this.EllipsoidAltitude = gpsposition.EllipsoidAltitude.ToString();
            if ((gpsposition.HeadingValid))
                this.Heading = gpsposition.Heading.ToString();
            if ((gpsposition.SpeedValid))
                this.Speed = gpsposition.Speed.ToString();
            if ((gpsposition.SatellitesInViewCountValid))
                this.SatellitesCount = gpsposition.SatellitesInViewCount.ToString();
            if ((gpsposition.TimeValid))
                this.Time = gpsposition.Time.ToString();
            
            if ((gpsposition.PositionDilutionOfPrecisionValid))
                this.PositionPrecision = gpsposition.PositionDilutionOfPrecision.ToString();
            if ((gpsposition.HorizontalDilutionOfPrecisionValid))
                this.HorizontalPrecision = gpsposition.HorizontalDilutionOfPrecision.ToString();
            if ((gpsposition.VerticalDilutionOfPrecisionValid))
                this.VerticalPrecision = gpsposition.VerticalDilutionOfPrecision.ToString();
            // The satellite array is fetched only when the in-view count is valid, and otherwise
            // stays null after the clear above.
            if ((gpsposition.SatellitesInViewCountValid))
                this.Satellites = gpsposition.GetSatellitesInView();  
            if (PositionUpdated != null)
                PositionUpdated(sender, args);

        }

        private void ClearDeviceStateData()
        {
            this.GPSDevice = "";
            this.GPSDeviceState = "";
            this.GPSServiceState = "";
        }

        private void ClearLocationData()
        {
            this.Latitude = "";
            this.Longitude = "";
            this.SeaAltitude = "";
            this.EllipsoidAltitude = "";
            this.Heading = "";
            this.Speed = "";
            this.PositionPrecision = "";
            this.HorizontalPrecision = "";
            this.VerticalPrecision = "";
            this.Time = "";
            this.SatellitesCount = "";
            this.Satellites = null;
        }

        public void Start()
        {
            // Without this guard a second Start would attach the handlers again and every event
            // would be handled twice.
            if ((gps.Opened))
                return;
            gps.DeviceStateChanged += new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
            gps.LocationChanged += new LocationChangedEventHandler(gps_LocationChanged);           
            gps.Open();            
        }

        public void Stop()
        {
            if (!gps.Opened)
                return;
            // A new delegate instance removes the earlier one because delegates compare equal by
            // target and method.
            gps.DeviceStateChanged -= new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
            gps.LocationChanged -= new LocationChangedEventHandler(gps_LocationChanged);
            gps.Close();            
            // Fields are blanked after closing, but no update event is raised, so listeners are
            // not told of the reset.
            this.ClearDeviceStateData();
            this.ClearLocationData();
        }

        /// <summary>
        /// Works on the absolute value, so the text carries no sign, and minutes and seconds are
        /// truncated, not rounded. For 12.5: i = 12, m = 0.5 × 60 = 30, f = 30, s = 0, giving 12°
        /// 30' 0".
        /// </summary>
        public static string DegreesMinSec(double decimalDegrees)
        {
            uint i = (uint)Math.Abs(decimalDegrees);
            double m = (Math.Abs(decimalDegrees) - Math.Abs(i)) * 60;
            uint f = (uint)m;
            uint s = (uint)((m - f) * 60);
            return i + "° " + f + "' " + s + "\"";
        }
    }
}
