using System;
using System.IO;
using System.Data.SQLite;
using Custom;

namespace LiteTrack
{
    /// <summary>
    /// The cells database in the application folder: table CELL, one row a cell, with its key
    /// (the cell id), the three other cell numbers and its location (0,0 when not yet known).
    /// </summary>
    public class DBCell
    {
        const int NODATA = -999;

        private SQLiteConnection cn;

        /// <summary>
        /// Creates the database file with an empty CELL table.
        /// </summary>
        public void InitDB(string file)
        {
            InitConn(file);
            Execute("CREATE TABLE CELL (CID INTEGER, LAC INTEGER, MCC INTEGER, MNC INTEGER, LON REAL, LAT REAL)");
        }

        public void InitConn(string file)
        {
            cn = new SQLiteConnection("Data Source=" + Path.Combine(Mtd.getAppDir(), file) + ";");
        }

        /// <summary>
        /// The location of the cell with this key; Y is NODATA when it is not stored.
        /// </summary>
        public PointD GetCellLocation(uint key)
        {
            return Location("SELECT LON, LAT FROM CELL WHERE CID = @p", key);
        }

        /// <summary>
        /// The location stored in this row (1, 2, ...); Y is NODATA past the last row.
        /// </summary>
        public PointD GetCellLocation(int row)
        {
            return Location("SELECT LON, LAT FROM CELL WHERE ROWID = @p", row);
        }

        /// <summary>
        /// cellid, lac, mcc, mnc stored in this row.
        /// </summary>
        public uint[] GetCellData(int row)
        {
            uint[] cell = new uint[4];
            SQLiteCommand cm = new SQLiteCommand("SELECT CID, LAC, MCC, MNC FROM CELL WHERE ROWID = @p", cn);
            cm.Parameters.AddWithValue("@p", row);
            cn.Open();
            SQLiteDataReader rd = cm.ExecuteReader();
            if (rd.Read())
                for (int i = 0; i < 4; i++) cell[i] = Convert.ToUInt32(rd.GetValue(i));
            rd.Close();
            cn.Close();
            return cell;
        }

        public void AddCell(uint key, uint lac, uint mcc, uint mnc, double lon, double lat)
        {
            Execute("INSERT INTO CELL (CID, LAC, MCC, MNC, LON, LAT) VALUES (@key, @lac, @mcc, @mnc, @lon, @lat)",
                key, lac, mcc, mnc, lon, lat);
        }

        public void SetCellLocation(uint key, uint lac, uint mcc, uint mnc, double lon, double lat)
        {
            Execute("UPDATE CELL SET LAC = @lac, MCC = @mcc, MNC = @mnc, LON = @lon, LAT = @lat WHERE CID = @key",
                key, lac, mcc, mnc, lon, lat);
        }

        private PointD Location(string sql, object p)
        {
            PointD pd = new PointD(0d, NODATA);
            SQLiteCommand cm = new SQLiteCommand(sql, cn);
            cm.Parameters.AddWithValue("@p", p);
            cn.Open();
            SQLiteDataReader rd = cm.ExecuteReader();
            if (rd.Read()) pd = new PointD(rd.GetDouble(0), rd.GetDouble(1));
            rd.Close();
            cn.Close();
            return pd;
        }

        private void Execute(string sql, uint key = 0, uint lac = 0, uint mcc = 0, uint mnc = 0, double lon = 0d, double lat = 0d)
        {
            SQLiteCommand cm = new SQLiteCommand(sql, cn);
            cm.Parameters.AddWithValue("@key", key);
            cm.Parameters.AddWithValue("@lac", lac);
            cm.Parameters.AddWithValue("@mcc", mcc);
            cm.Parameters.AddWithValue("@mnc", mnc);
            cm.Parameters.AddWithValue("@lon", lon);
            cm.Parameters.AddWithValue("@lat", lat);
            cn.Open();
            cm.ExecuteNonQuery();
            cn.Close();
        }
    }
}
