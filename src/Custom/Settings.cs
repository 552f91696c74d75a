using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Custom
{
    /// <summary>
    /// The public fields hold the values passed in and only follow the controls after SaveCfg.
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

        public Settings(bool cfgGps, bool cfgMap, string cfgZipcode)
        {
            gpsAuto = cfgGps;
            mapDefault = cfgMap;
            zipCode = cfgZipcode;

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

            // Earlier added controls sit higher in z-order, so the zip box at y 144 stays above
            // lbSett, which covers y 135..241.
            Controls.Add(cbGps);
            Controls.Add(cbMap);
            Controls.Add(tbZipcode);
            Controls.Add(lbSett);

            ResumeLayout();
            tbZipcode.Focus();
        }

        public Settings(LiteTrack.LITETRACKCFG cfg)
        {
            throw new System.NotImplementedException();
        }

        public LiteTrack.LITETRACKCFG GetCfg()
        {
            throw new System.NotImplementedException();
        }

        public void SaveCfg()
        {
            gpsAuto = cbGps.Checked;
            mapDefault = cbMap.Checked;
            zipCode = tbZipcode.Text;

            string path = "\\My Documents\\LiteTrack";
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // false overwrites the file. Lines are written as gps, map, zip, with the bools as
            // "True"/"False"; a reader must use the same order.
            StreamWriter w = new StreamWriter(Path.Combine(path, "LiteTrack.cfg"), false);
            w.WriteLine(gpsAuto.ToString());
            w.WriteLine(mapDefault.ToString());
            w.WriteLine(zipCode);
            w.Close();
        }
    }
}
