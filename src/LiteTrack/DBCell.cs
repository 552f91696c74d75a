using System;
using System.Data.SQLite;
using Custom;

namespace LiteTrack
{
    public class DBCell
    {
        public void InitDB(string file) { throw new NotImplementedException(); }
        public void InitConn(string file) { throw new NotImplementedException(); }
        public PointD GetCellLocation(uint key) { throw new NotImplementedException(); }
        public PointD GetCellLocation(int row) { throw new NotImplementedException(); }
        public uint[] GetCellData(int row) { throw new NotImplementedException(); }
        public void AddCell(uint key, uint c1, uint c2, uint c3, double lon, double lat) { throw new NotImplementedException(); }
        public void SetCellLocation(uint key, uint c1, uint c2, uint c3, double lon, double lat) { throw new NotImplementedException(); }
    }
}
