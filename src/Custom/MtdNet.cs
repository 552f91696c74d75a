using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Custom
{
    /// <summary>
    /// The network services: the connection check and the weather forecast. They are reached at
    /// the base URL in the setting SERVICES_URL; unset means no service.
    /// </summary>
    public static partial class Mtd
    {
        /// <summary>
        /// Draws the forecast of location over the weather picture (dark from 41,25), or a short
        /// message when there is no location or no answer.
        /// </summary>
        public static void DrawWeatherForecast(string location, Graphics g, int x, int y)
        {
            string text;
            if (location == null || location.Trim() == "") text = "No location set";
            else
            {
                try
                {
                    string url = ServiceUrl("weather?location=" + Uri.EscapeDataString(location.Trim()));
                    if (url == null) throw new WebException("no service");
                    text = location + "\n\n" + new WebClient().DownloadString(url);
                }
                catch (WebException)
                {
                    text = location + "\n\nNo forecast available";
                }
            }
            Font font = new Font("Tahoma", 8, FontStyle.Bold);
            g.DrawString(text, font, Brushes.White, new RectangleF(x + 48, y + 32, 186, 202));
            font.Dispose();
        }

        /// <summary>
        /// The address of path at the services, or null when SERVICES_URL is unset.
        /// </summary>
        public static string ServiceUrl(string path)
        {
            string url = Environment.GetEnvironmentVariable("SERVICES_URL");
            if (string.IsNullOrEmpty(url)) return null;
            return url.TrimEnd('/') + "/" + path;
        }

        /// <summary>
        /// Whether the services answer within timeout milliseconds.
        /// </summary>
        public static bool IsConnected(int timeout)
        {
            string url = ServiceUrl("");
            if (url == null) return false;
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.Timeout = timeout;
                using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
                    return rs.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
