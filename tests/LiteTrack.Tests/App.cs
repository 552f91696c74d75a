using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LiteTrack.Tests
{
    /// <summary>
    /// Starts the program's own main window and drives it as a user does: taps on the bottom bar,
    /// its menus and the pages. Message boxes are answered and their texts kept in Messages.
    /// </summary>
    public sealed class App : IDisposable
    {
        public static readonly string Dir = Path.GetDirectoryName(typeof(FormGR).Assembly.Location);
        public static readonly string Docs = @"\My Documents\LiteTrack";
        public static readonly List<string> Messages = new List<string>();
        /// <summary>The button pressed on the next message boxes ("OK", "Yes", "No").</summary>
        public static string Answer = "Yes";

        public readonly FormGR Form;
        public readonly GPSReader Reader;
        private readonly Timer boxes = new Timer();

        /// <summary>
        /// Starts the program. Given lines become LiteTrack.cfg (Map, Loc, Sms, Slp, Gps, Cel,
        /// Usm); none removes it, so the defaults hold.
        /// </summary>
        public App(params string[] cfg)
        {
            string file = Path.Combine(Dir, "LiteTrack.cfg");
            if (cfg.Length > 0) File.WriteAllLines(file, cfg);
            else File.Delete(file);
            Messages.Clear();
            Answer = "Yes";
            boxes.Interval = 100;
            boxes.Tick += AnswerBoxes;
            boxes.Start();
            Form = new FormGR();
            Form.Show();
            // The splash runs its own message loop on another thread, and Mono's X11 driver keeps
            // one hover timer for all threads: this thread pumps once the splash has closed, on
            // its next tick now that the tracker is built.
            int ticks = Custom.Intro.count;
            for (int i = 0; i < 60 && Custom.Intro.count == ticks; i++) System.Threading.Thread.Sleep(50);
            System.Threading.Thread.Sleep(300);
            // Xvfb has no window manager to maximize the window: give it the whole screen.
            Form.WindowState = FormWindowState.Normal;
            Form.Bounds = Screen.PrimaryScreen.Bounds;
            Reader = Field<GPSReader>(Form, "gpsr");
            Pump(300);
        }

        /// <summary>The stubs/ folder of the checkout; Sample is its NMEA walk.</summary>
        public static string Stubs([CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs"));
        }

        public static string Sample { get { return Path.Combine(Stubs(), "sample.nmea"); } }

        /// <summary>
        /// Starts the program with the given NMEA file and, without settings, turns the GPS on
        /// (GPS menu 0); waits until it receives.
        /// </summary>
        public static App Receiving(string nmea, params string[] cfg)
        {
            Environment.SetEnvironmentVariable("GPS_NMEA_FILE", nmea);
            App app = new App(cfg);
            if (cfg.Length == 0) app.Menu(0, 0);
            Xunit.Assert.True(app.WaitFor(() => app.Status == "Receiving", 15000));
            return app;
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
        }

        public TerrMap Map { get { return Field<TerrMap>(Reader, "TrnMap"); } }
        public string Status { get { return Reader.GPSStatus.Text.Trim(); } }

        /// <summary>Runs the message loop for the given time.</summary>
        public void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            } while (DateTime.Now < end);
        }

        /// <summary>Pumps until the condition holds or the time runs out; returns the condition.</summary>
        public bool WaitFor(Func<bool> condition, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < end) Pump(50);
            return condition();
        }

        /// <summary>Taps the bar button at x (0, 120, 240, 360; 360 is also the right-hand button).</summary>
        public void Bar(int x)
        {
            Tap(Reader, x + 60, Reader.Height - 56);
        }

        /// <summary>Opens bar menu 'bar' (0 GPS, 1 Map, 2 Track, 3 Menu) and taps its item.</summary>
        public void Menu(int bar, int item)
        {
            Bar(bar * 120);
            Custom.MotionMenu menu = Field<Custom.MotionMenu>(Reader, "BtnMenu");
            Tap(menu, 100, item * 90 + 45);
            Pump(100);
        }

        /// <summary>Taps the deepest visible control under (x, y) of the given control.</summary>
        public void Tap(Control c, int x, int y)
        {
            Point p = new Point(x, y);
            c = Deepest(c, ref p);
            Mouse(c, "OnMouseDown", p);
            Mouse(c, "OnMouseUp", p);
            Mouse(c, "OnClick", p);
            Pump(50);
        }

        /// <summary>Presses at 'from', moves and releases at 'to' on the control itself.</summary>
        public void Drag(Control c, Point from, Point to)
        {
            Mouse(c, "OnMouseDown", from);
            Mouse(c, "OnMouseMove", new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Mouse(c, "OnMouseMove", to);
            Mouse(c, "OnMouseUp", to);
            Pump(50);
        }

        /// <summary>Presses a key in the program's window.</summary>
        public void Key(Keys key)
        {
            Call(Reader, "OnKeyDown", new KeyEventArgs(key));
            Pump(50);
        }

        private static Control Deepest(Control c, ref Point p)
        {
            while (true)
            {
                Control child = null;
                foreach (Control k in c.Controls)
                    if (k.Visible && k.Bounds.Contains(p)) { child = k; break; }
                if (child == null) return c;
                p = new Point(p.X - child.Left, p.Y - child.Top);
                c = child;
            }
        }

        private static void Mouse(Control c, string name, Point p)
        {
            MethodInfo m = null;
            for (Type t = c.GetType(); m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            object args = name == "OnClick" ? EventArgs.Empty : new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
            m.Invoke(c, new object[] { args });
        }

        internal static void AnswerBoxes(object sender, EventArgs e)
        {
            foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
            {
                if (f.GetType().Name != "MessageBoxForm" || !f.Visible) continue;
                Messages.Add(f.Text + ": " + Field<string>(f, "msgbox_text"));
                Button pick = null;
                foreach (Control b in f.Controls)
                    if (b is Button && (pick == null || b.Text.Replace("&", "") == Answer)) pick = (Button)b;
                if (pick != null) pick.PerformClick();
            }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            boxes.Dispose();
            Pump(100);
        }
    }
}
