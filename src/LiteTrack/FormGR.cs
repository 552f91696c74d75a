/*
 * Main full-screen window. It hosts a GPSReader control filling the form, while a separate thread
 * shows the Intro splash with its own message loop. The window closes when the reader raises
 * ClosingRequest, and it calls PrepareToClose on the reader before closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace LiteTrack
{
    public class FormGR : Form
    {

        private GPSReader gpsr;

        public FormGR()
        {
            // Application.Run on this thread gives the splash its own message loop, so it keeps
            // painting and ticking while this form is built.
            Thread thr = new Thread(RunIntro);
            thr.Start();

            FullScreenForm(this);

            BackColor = Color.FromArgb(100, 150, 200);

            gpsr = new GPSReader();
            KeyPreview = true;
            Controls.Add(gpsr);
            gpsr.NavigatorPanel();
            gpsr.ClosingRequest += new EventHandler(gpsr_ClosingRequest);
        }

        private void RunIntro()
        {
            Application.Run(new Custom.Intro());
        }

        private void FullScreenForm(Form form)
        {
            form.Text = String.Empty;

            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ControlBox = false;

            form.FormBorderStyle = FormBorderStyle.None;
            form.WindowState = FormWindowState.Maximized;
            form.Menu = null;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            // The null check matters because a resize can occur during construction, before gpsr
            // is assigned.
            if (gpsr != null) gpsr.Size = Size;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            gpsr.PrepareToClose();
            base.OnClosing(e);
        }

        private void gpsr_ClosingRequest(Object sender, EventArgs e)
        {
            // Closing here passes through OnClosing, so PrepareToClose runs on this path too.
            Close();
        }
    }
}
