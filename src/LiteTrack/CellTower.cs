using System;
using System.Globalization;
using System.Net;
using Custom;

namespace LiteTrack
{
    /// <summary>
    /// The serving cell from the phone's radio, and its location from the cell lookup service.
    /// </summary>
    public static class CellTower
    {
        const int NODATA = -999;

        /// <summary>
        /// cellid, lac, mcc, mnc of the serving cell, or null when the radio reports none.
        /// </summary>
        public static uint[] GetInfo()
        {
            Ril.CellTowerInfo ci = Ril.Radio.GetCellTowerInfo();
            if (ci == null) return null;
            return new uint[] { ci.CellID, ci.LocationAreaCode, ci.MobileCountryCode, ci.MobileNetworkCode };
        }

        /// <summary>
        /// X longitude, Y latitude of the cell; Y is NODATA when the service does not know the cell
        /// or cannot be reached.
        /// </summary>
        public static PointD GetLocation(uint[] cell)
        {
            PointD pd = new PointD(0d, NODATA);
            string url = Mtd.ServiceUrl("cell?cellid=" + cell[0] + "&lac=" + cell[1] + "&mcc=" + cell[2] + "&mnc=" + cell[3]);
            if (url == null) return pd;
            try
            {
                string answer = new WebClient().DownloadString(url);
                // The service answers "lon,lat".
                string[] f = answer.Trim().Split(',');
                pd.X = double.Parse(f[0], CultureInfo.InvariantCulture);
                pd.Y = double.Parse(f[1], CultureInfo.InvariantCulture);
            }
            catch (WebException) { }
            return pd;
        }
    }
}
