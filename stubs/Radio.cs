// Stand-in for the phone's radio interface layer (RIL), which reports the serving cell tower. On
// this host the cell comes from the setting RADIO_CELL, "cellid,lac,mcc,mnc"; unset, the radio
// reports no cell.
using System;

namespace Ril
{
    public class CellTowerInfo
    {
        public uint CellID;
        public uint LocationAreaCode;
        public uint MobileCountryCode;
        public uint MobileNetworkCode;
    }

    public static class Radio
    {
        /// <summary>
        /// The serving cell, or null when the radio has none.
        /// </summary>
        public static CellTowerInfo GetCellTowerInfo()
        {
            string cell = Environment.GetEnvironmentVariable("RADIO_CELL");
            if (string.IsNullOrEmpty(cell)) return null;
            string[] f = cell.Split(',');
            return new CellTowerInfo
            {
                CellID = uint.Parse(f[0].Trim()),
                LocationAreaCode = uint.Parse(f[1].Trim()),
                MobileCountryCode = uint.Parse(f[2].Trim()),
                MobileNetworkCode = uint.Parse(f[3].Trim())
            };
        }
    }
}
