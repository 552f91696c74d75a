using System;
using System.IO;
using System.Drawing;
using System.Data.SQLite;
using Custom;

namespace LiteTrack
{
    /// <summary>
    /// Reads a .lmf map file. Table INFO: row 1 holds the projection flag ("0" = linear degrees,
    /// else Web Mercator) and the bounds W N E S; rows 2.. hold one zoom level each (zoom, first
    /// tile X, first tile Y, last tile X, last tile Y). Pictures are image files kept as blobs in
    /// table "Img" (index 1) or, for a tiled level, "Z" + zoom (+ "_1", "_2"... past 5120 tiles).
    /// </summary>
    public class DBMap
    {
        private SQLiteConnection cn;

        public void InitConn(string file)
        {
            if (cn != null) cn.Dispose();
            cn = new SQLiteConnection("Data Source=" + Path.Combine(Mtd.getAppDir(), file) + ";");
            cn.Open();
        }

        public string GetInfoAt(int row, int col)
        {
            SQLiteCommand cm = new SQLiteCommand("SELECT * FROM INFO WHERE ID = @row", cn);
            cm.Parameters.AddWithValue("@row", row);
            SQLiteDataReader rd = cm.ExecuteReader();
            // Column 0 is the row number, so col 1 is the first value.
            string s = rd.Read() ? Convert.ToString(rd.GetValue(col)) : "";
            rd.Close();
            cm.Dispose();
            return s;
        }

        public Bitmap GetTileByIndex(string table, int index)
        {
            // Table names cannot be parameters; they come from TerrMap ("Img", "Z14", "Z14_1").
            SQLiteCommand cm = new SQLiteCommand("SELECT IMG FROM " + table + " WHERE ID = @id", cn);
            cm.Parameters.AddWithValue("@id", index);
            byte[] data = (byte[])cm.ExecuteScalar();
            cm.Dispose();
            if (data == null) return GetBlank();
            Image img = Image.FromStream(new MemoryStream(data));
            // A 32 bpp copy, so TerrMap can draw on it whatever format the file had.
            Bitmap bmp = new Bitmap(img);
            img.Dispose();
            return bmp;
        }

        public Bitmap GetBlank()
        {
            Bitmap bmp = new Bitmap(256, 256);
            Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.Dispose();
            return bmp;
        }
    }
}
