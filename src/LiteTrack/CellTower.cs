using System;
using Custom;

namespace LiteTrack
{
    public static class CellTower
    {
        public static uint[] GetInfo() { throw new NotImplementedException(); }
        public static PointD GetLocation(uint[] cell) { throw new NotImplementedException(); }
    }
}
