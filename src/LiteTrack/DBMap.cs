using System;
using System.Drawing;
using System.Data.SQLite;
using Custom;

namespace LiteTrack
{
    public class DBMap
    {
        public void InitConn(string file) { throw new NotImplementedException(); }
        public string GetInfoAt(int row, int col) { throw new NotImplementedException(); }
        public Bitmap GetTileByIndex(string table, int index) { throw new NotImplementedException(); }
        public Bitmap GetBlank() { throw new NotImplementedException(); }
    }
}
