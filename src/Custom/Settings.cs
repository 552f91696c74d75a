/*
 * Holds a settings panel with two constructors that fill different sets of controls. The
 * three-value constructor copies its arguments into the public fields and the GPS, default-map and
 * zip-code controls, and SaveCfg writes those controls to LiteTrack.cfg. The LITETRACKCFG
 * constructor fills checkboxes, a sleep-period selector and the location and SMS boxes from cfg,
 * and GetCfg writes them back into cfg. Each path reads only controls that its own constructor
 * created.
 */
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Custom
{
    /// <summary>
    /// The older version passes three values and saves them with SaveCfg; the public fields hold
    /// the values passed in and only follow the controls after SaveCfg. LiteTrack passes its whole
    /// LITETRACKCFG and reads the edited copy back with GetCfg, saving it itself.
    /// </summary>
    public class Settings : System.Windows.Forms.Panel
    {
        public bool gpsAuto;
        public bool mapDefault;
        public string zipCode;

        private CustomLabel lbSett;
        private CheckBox cbGps;
        private CheckBox cbMap;
        private TextBox tbZipcode;
        private CheckBox cbCel;
        private CheckBox cbUsm;
        private TextBox tbSms;
        private ValueSelector vsSlp;
        /// <summary>
        /// Set only by the LITETRACKCFG constructor. GetCfg overwrites six of its fields and
        /// returns it, so any other field passes through as it was given.
        /// </summary>
        private LiteTrack.LITETRACKCFG cfg;

        public Settings(bool cfgGps, bool cfgMap, string cfgZipcode)
        {
            gpsAuto = cfgGps;
            mapDefault = cfgMap;
            zipCode = cfgZipcode;

            // Layout is suspended while the controls are sized and placed, so it runs once at
            // ResumeLayout rather than after each change.
            SuspendLayout();
            Size = new Size(480, 240);
            BackColor = Color.FromArgb(80, 120, 160);

            lbSett = new CustomLabel();
            lbSett.Size = new Size(436, 106);
            lbSett.Location = new Point(10, 135);
            lbSett.BackColor = Color.FromArgb(100, 140, 180);
            lbSett.ForeColor = Color.Yellow;
            lbSett.Font = new Font("", 9, FontStyle.Regular);
            lbSett.CaretY = 15;
            lbSett.CaretX = 10;
            lbSett.TabValue = 238;
            lbSett.Thickness = 2;
            // The label covers y 135 to 241, and tbZipcode at (215, 144) lies inside that area, to
            // the right of the first caption.
            lbSett.Text = "Forecast location\n\n\tYahoo! Weather\n";

            cbGps = new CheckBox();
            cbGps.Size = new Size(435, 40);
            cbGps.Location = new Point(10, 15);
            cbGps.Checked = gpsAuto;
            cbGps.ForeColor = Color.Yellow;
            cbGps.BackColor = Color.FromArgb(100, 140, 180);
            cbGps.Text = "GPS Auto switch on at startup";

            cbMap = new CheckBox();
            cbMap.Size = new Size(435, 40);
            cbMap.Location = new Point(10, 75);
            cbMap.Checked = mapDefault;
            cbMap.ForeColor = Color.Yellow;
            cbMap.BackColor = Color.FromArgb(100, 140, 180);
            cbMap.Text = "Always start with default map";

            tbZipcode = new TextBox();
            tbZipcode.Size = new Size(220, 40);
            tbZipcode.Location = new Point(215, 144);
            tbZipcode.Text = zipCode;

            // In Windows Forms, a control added earlier sits higher in the z-order. Adding lbSett
            // last keeps it behind tbZipcode, which it overlaps.
            Controls.Add(cbGps);
            Controls.Add(cbMap);
            Controls.Add(tbZipcode);
            Controls.Add(lbSett);

            ResumeLayout();
            tbZipcode.Focus();
        }

        /// <summary>
        /// Shows every field of cfg but Map, which LoadMap keeps. The sleep period is picked in
        /// seconds; GPSReader counts it in 10 s ticks, so each value is a multiple of 10.
        /// </summary>
        public Settings(LiteTrack.LITETRACKCFG cfg)
        {
            this.cfg = cfg;

            SuspendLayout();
            Size = new Size(480, 480);
            BackColor = Color.FromArgb(80, 120, 160);

            cbGps = new CheckBox();
            cbGps.Size = new Size(435, 40);
            cbGps.Location = new Point(10, 15);
            cbGps.Checked = cfg.Gps;
            cbGps.ForeColor = Color.Yellow;
            cbGps.BackColor = Color.FromArgb(100, 140, 180);
            cbGps.Text = "GPS Auto switch on at startup";

            cbCel = new CheckBox();
            cbCel.Size = new Size(435, 40);
            cbCel.Location = new Point(10, 75);
            cbCel.Checked = cfg.Cel;
            cbCel.ForeColor = Color.Yellow;
            cbCel.BackColor = Color.FromArgb(100, 140, 180);
            cbCel.Text = "Mobile cell position when GPS is off";

            cbUsm = new CheckBox();
            cbUsm.Size = new Size(435, 40);
            cbUsm.Location = new Point(10, 135);
            cbUsm.Checked = cfg.Usm;
            cbUsm.ForeColor = Color.Yellow;
            cbUsm.BackColor = Color.FromArgb(100, 140, 180);
            cbUsm.Text = "Use miles instead of km";

            // A period not in the list is still shown and kept, as ValueSelector keeps Value.
            vsSlp = new ValueSelector("GPS sleep after a fix", "seconds, 0 = never",
                "0|30|60|120|300|600|1800|3600", (cfg.Slp / 1000).ToString());
            // Slp is held in milliseconds but the selector works in seconds. For example, 300000
            // ms is offered as "300".
            vsSlp.Location = new Point(0, 195);

            lbSett = new CustomLabel();
            lbSett.Size = new Size(436, 106);
            lbSett.Location = new Point(10, 275);
            lbSett.BackColor = Color.FromArgb(100, 140, 180);
            lbSett.ForeColor = Color.Yellow;
            lbSett.Font = new Font("", 9, FontStyle.Regular);
            lbSett.CaretY = 15;
            lbSett.CaretX = 10;
            lbSett.TabValue = 238;
            lbSett.Thickness = 2;
            // The blank lines move the SMS caption down to a lower row. tbZipcode at y 284 and
            // tbSms at y 334 both lie inside the label's area, which spans y 275 to 381.
            lbSett.Text = "Forecast location\n\n\nSMS recipient number\n";

            tbZipcode = new TextBox();
            tbZipcode.Size = new Size(220, 40);
            tbZipcode.Location = new Point(215, 284);
            tbZipcode.Text = cfg.Loc;

            tbSms = new TextBox();
            tbSms.Size = new Size(220, 40);
            tbSms.Location = new Point(215, 334);
            tbSms.Text = cfg.Sms;

            // As above, the boxes are added before lbSett so they stay above it.
            Controls.Add(cbGps);
            Controls.Add(cbCel);
            Controls.Add(cbUsm);
            Controls.Add(vsSlp);
            Controls.Add(tbZipcode);
            Controls.Add(tbSms);
            Controls.Add(lbSett);

            ResumeLayout();
        }

        public LiteTrack.LITETRACKCFG GetCfg()
        {
            // Needs the LITETRACKCFG constructor, since that is the only one that creates tbSms,
            // cbCel, cbUsm and vsSlp.
            cfg.Loc = tbZipcode.Text;
            cfg.Sms = tbSms.Text;
            // Converts seconds back to milliseconds: "300" becomes 300000. Because the constructor
            // uses integer division, a stored 1500 is shown as "1" and comes back as 1000.
            cfg.Slp = System.Convert.ToInt32(vsSlp.Value) * 1000;
            cfg.Gps = cbGps.Checked;
            cfg.Cel = cbCel.Checked;
            cfg.Usm = cbUsm.Checked;
            return cfg;
        }

        public void SaveCfg()
        {
            // The public fields are taken from the controls first, so after saving they match what
            // was written.
            gpsAuto = cbGps.Checked;
            mapDefault = cbMap.Checked;
            zipCode = tbZipcode.Text;

            string path = "\\My Documents\\LiteTrack";
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // Passing false overwrites any existing file. The file gets one value per line:
            // gpsAuto and mapDefault as "True" or "False", then the zip code text.
            StreamWriter w = new StreamWriter(Path.Combine(path, "LiteTrack.cfg"), false);
            w.WriteLine(gpsAuto.ToString());
            w.WriteLine(mapDefault.ToString());
            w.WriteLine(zipCode);
            w.Close();
        }
    }
}
