using System;

namespace LiteTrack
{
    /// <summary>
    /// One GPS report. Every field holds -999 when the receiver gave no value; Spd is in km/h.
    /// </summary>
    public struct GPSDATA
    {
        public double Lat;
        public double Lon;
        public float Alt;
        public float Head;
        public float Spd;
        public float DOP;
        public float DOPh;
        public float DOPv;
        public int Sats;
        public string Time;
    }

    /// <summary>
    /// Statistics of a track: trip time, samples, distance (km), average and top speed (km/h),
    /// highest and lowest altitude.
    /// </summary>
    public struct TRACKSTAT
    {
        public TimeSpan Time;
        public int Samp;
        public double Dist;
        public double SpdA;
        public float SpdT;
        public float AltH;
        public float AltL;
    }

    /// <summary>
    /// One zoom level of a tiled map: the zoom, its first tile and its width and height in tiles.
    /// </summary>
    public struct ZOOMDATA
    {
        public int Z;
        public int TileX;
        public int TileY;
        public int TileW;
        public int TileH;
    }

    /// <summary>
    /// The settings kept in LiteTrack.cfg: map in use, forecast location, SMS number, sleep period
    /// (ms), GPS at start, cell lookup, miles.
    /// </summary>
    public struct LITETRACKCFG
    {
        public string Map;
        public string Loc;
        public string Sms;
        public int Slp;
        public bool Gps;
        public bool Cel;
        public bool Usm;
    }
}
