/*
 * Hosts one GPSReader control stretched over a borderless, maximized window, while a separate
 * thread shows an Intro form. The constructor adds the reader, calls its NavigatorPanel, and
 * closes this form when the reader raises ClosingRequest. With KeyPreview on, the form sees Up and
 * Down keys first and uses them to scroll the reader's ReadmePanel while it is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Custom;

namespace Custom
{
    public class FormGR : Form
    {
        private GPSReader gpsr;
        public FormGR()
        {
            // Application.Run on a second thread gives Intro its own message loop, apart from this
            // form's.
            new Thread(RunIntro).Start();
            FullScreenForm(this);
            this.BackColor = Color.FromArgb(100, 150, 200);

            gpsr = new GPSReader();
            this.KeyPreview = true;
            this.Controls.Add(gpsr);
            gpsr.NavigatorPanel();
            gpsr.ClosingRequest += new System.EventHandler(this.gpsr_ClosingRequest);            
            // Sizes the reader once now, since later resizes arrive only through OnResize.
            resize();
        }

        private void RunIntro()
        {
            Application.Run(new Intro());            
        }

        private void FullScreenForm(Form form)
        {
            form.Text = string.Empty;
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
            // OnResize can run before gpsr is assigned, for example while FullScreenForm changes
            // WindowState, so the check skips sizing until then.
            if (gpsr != null)
                resize();
        }

        private void resize()
        {
            gpsr.Width = this.Width;
            gpsr.Height = this.Height;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // AutoScrollPosition reads back negative but is set with positive offsets, hence
            // Math.Abs; a reading of Y = -40 becomes 60 on Down.
            if (gpsr.Controls.Contains(gpsr.ReadmePanel))
            {
                if (e.KeyCode == Keys.Down)
                    gpsr.ReadmePanel.AutoScrollPosition = new Point(0, Math.Abs(gpsr.ReadmePanel.AutoScrollPosition.Y) + 20);
                else if (e.KeyCode == Keys.Up)
                    gpsr.ReadmePanel.AutoScrollPosition = new Point(0, Math.Abs(gpsr.ReadmePanel.AutoScrollPosition.Y) - 20);
            }
        }

        private void gpsr_ClosingRequest(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
