// Stand-in for the phone's GPS driver (the CustomGPS receiver). Skeleton: filled in by the phone issue.
using System;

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
        public void Open() { Opened = true; }
        public void Close() { Opened = false; }
    }
}
