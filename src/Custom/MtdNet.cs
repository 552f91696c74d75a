using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Custom
{
    /// <summary>
    /// The network services: the connection check and the weather forecast.
    /// </summary>
    public static partial class Mtd
    {
        public static void DrawWeatherForecast(string location, Graphics g, int x, int y) { throw new NotImplementedException(); }
        public static bool IsConnected(int timeout) { throw new NotImplementedException(); }
    }
}
