// Stand-in for the network services the phone used: the tile renderer, the mobile-cell location
// lookup, the weather forecast and the connection check. A small HTTP server on 127.0.0.1; the
// program reaches it through the setting SERVICES_URL (its base URL).
//   /                           200, the connection check
//   /tiles/<z>/<x>/<y>.png      a 256x256 PNG showing z/x/y and the tile's edges
//   /cell?cellid=&lac=&mcc=&mnc= "lon,lat" of a cell listed in cells.txt, else 404 "not found"
//   /weather?location=          the forecast lines of a location listed in weather.txt, else 404
// cells.txt and weather.txt are read on each request.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

class Services
{
    static string dataDir;

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: mono Services.exe PORT [DATADIR]");
            return 1;
        }
        dataDir = args.Length > 1 ? args[1] : Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataDir").Value;
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("Services on port " + args[0] + ", data in " + dataDir);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
        }
    }

    static void Answer(HttpListenerContext ctx)
    {
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            string[] parts = path.Trim('/').Split('/');
            if (path == "/")
                Send(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("OK\n"));
            else if (parts.Length == 4 && parts[0] == "tiles" && parts[3].EndsWith(".png"))
                Send(ctx, 200, "image/png", Tile(int.Parse(parts[1]), int.Parse(parts[2]),
                    int.Parse(parts[3].Substring(0, parts[3].Length - 4))));
            else if (path == "/cell")
                Cell(ctx);
            else if (path == "/weather")
                Weather(ctx);
            else
                Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found\n"));
        }
        catch (Exception e)
        {
            try { Send(ctx, 400, "text/plain", Encoding.UTF8.GetBytes(e.Message + "\n")); }
            catch { }
        }
    }

    static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    static byte[] Tile(int z, int x, int y)
    {
        using (Bitmap bmp = new Bitmap(256, 256))
        using (Graphics g = Graphics.FromImage(bmp))
        using (Font font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold))
        using (MemoryStream ms = new MemoryStream())
        {
            g.Clear(Color.FromArgb(236, 232, 220));
            g.DrawRectangle(new Pen(Color.DarkSlateGray, 2), 1, 1, 253, 253);
            string text = z + "/" + x + "/" + y;
            SizeF size = g.MeasureString(text, font);
            g.DrawString(text, font, Brushes.DarkRed, (256 - size.Width) / 2, (256 - size.Height) / 2);
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }

    // cells.txt: one cell a line, "cellid,lac,mcc,mnc,lon,lat"; '#' starts a comment line
    static void Cell(HttpListenerContext ctx)
    {
        string[] key = { "cellid", "lac", "mcc", "mnc" };
        string[] wanted = key.Select(k => (ctx.Request.QueryString[k] ?? "").Trim()).ToArray();
        foreach (string line in Lines("cells.txt"))
        {
            string[] f = line.Split(',').Select(s => s.Trim()).ToArray();
            if (f.Length == 6 && f.Take(4).SequenceEqual(wanted))
            {
                Send(ctx, 200, "text/plain", Encoding.UTF8.GetBytes(f[4] + "," + f[5] + "\n"));
                return;
            }
        }
        Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found\n"));
    }

    // weather.txt: one location a line, "Location|forecast line|forecast line|..."
    static void Weather(HttpListenerContext ctx)
    {
        string location = (ctx.Request.QueryString["location"] ?? "").Trim();
        foreach (string line in Lines("weather.txt"))
        {
            string[] f = line.Split('|');
            if (f.Length > 1 && string.Equals(f[0].Trim(), location, StringComparison.OrdinalIgnoreCase))
            {
                Send(ctx, 200, "text/plain", Encoding.UTF8.GetBytes(string.Join("\n", f.Skip(1)) + "\n"));
                return;
            }
        }
        Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found\n"));
    }

    static string[] Lines(string file)
    {
        return File.ReadAllLines(Path.Combine(dataDir, file))
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")).ToArray();
    }
}
