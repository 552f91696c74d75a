/*
 * Draws a GPS satellite sky chart on a WinForms panel. OnPaintBackground paints a fixed star
 * field, an earth image, four rings and a north marker around the centre (cx, cy). OnPaint places
 * each satellite on the 160-pixel ring by its azimuth and colours it by signal strength, recording
 * hit rectangles in Locs. Update swaps in a new array and device name and repaints at once, taps
 * are matched against Locs to fill the satellite label, and OnResize moves the centre and the four
 * labels between two layouts.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Custom;
using CustomGPS;
using System.ComponentModel;

namespace LiteTrack
{
	public  class SatsMap : Panel
	{
		/// <summary>
		/// Chart centre, reset by OnResize; both paint methods and the label layout are computed
		/// from it.
		/// </summary>
		int cx = 240;
		int cy = 220;

		Satellite[] Sats;
		/// <summary>
		/// Hit rectangles, kept index for index with Sats and rebuilt on every OnPaint; null
		/// between Update and the next paint.
		/// </summary>
		Rectangle[] Locs;

		Label satTitle = new Label();
		Label devTitle = new Label();
		CustomLabel satInfo = new CustomLabel();
		CustomLabel devInfo = new CustomLabel();

		private Image SatPict;
		private ComponentResourceManager resources = new ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

		public SatsMap(): base()
		{
			this.Size = new System.Drawing.Size(480, 640);
			SatPict = (Image)resources.GetObject("ImaSat");

			satTitle.BackColor = Color.FromArgb(60, 60, 60);
			satTitle.ForeColor = Color.White;
			satTitle.Text = " Satellite Chart";
			satInfo.BackColor = Color.Black;
			satInfo.ForeColor = Color.Gray;
			satInfo.BorderColor = Color.FromArgb(60, 60, 60);
			satInfo.CaretX = 10;
			satInfo.TabValue = 200;
			satInfo.Text = "Tap a satellite to\nobtain info";
			devTitle.BackColor = Color.FromArgb(60, 60, 60);
			devTitle.ForeColor = Color.White;
			devTitle.Text = " GPS device info";
			devInfo.BackColor = Color.Black;
			devInfo.ForeColor = Color.Gray;
			devInfo.BorderColor = Color.FromArgb(60, 60, 60);
			devInfo.CaretX = 10;

			Controls.Add(satTitle);
			Controls.Add(satInfo);
			Controls.Add(devTitle);
			Controls.Add(devInfo);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			g.Clear(Color.Black);

			Pen pen = new Pen(Color.White);
			g.DrawRectangle(pen, cx-60, cy-70, 1, 1);
			g.DrawRectangle(pen, cx-90, cy-40, 1, 1);
			g.DrawRectangle(pen, cx-190, cy-10, 1, 1);
			pen.Color = Color.Yellow;
			g.DrawRectangle(pen, cx+135, cy-130, 1, 1);
			g.DrawRectangle(pen, cx-55, cy+75, 1, 1);
			g.DrawRectangle(pen, cx+118, cy-74, 1, 1);
			pen.Color = Color.Orange;
			g.DrawRectangle(pen, cx-100, cy+95, 1, 1);
			g.DrawRectangle(pen, cx-38, cy-148, 1, 1);
			g.DrawRectangle(pen, cx+168, cy-100, 1, 1);
			pen.Color = Color.Azure;
			g.DrawRectangle(pen, cx-78, cy-160, 1, 1);
			g.DrawRectangle(pen, cx+120, cy+90, 1, 1);

			// The earth image is fetched and disposed on each paint, while SatPict is loaded once
			// in the constructor and kept.
			using (Image earth = (Image)resources.GetObject("ImaEarth")) g.DrawImage(earth, cx-31, cy-31);
			pen.Color = Color.MidnightBlue;
			pen.Width = 3;
			g.DrawEllipse(pen, cx - 50, cy - 50, 100, 100);
			g.DrawEllipse(pen, cx - 85, cy - 85, 170, 170);
			g.DrawEllipse(pen, cx - 120, cy - 120, 240, 240);
			g.DrawEllipse(pen, cx - 160, cy - 160, 320, 320);
			pen.Color = Color.SkyBlue;
			pen.Width = 1;
			g.DrawLine(pen, cx, cy, cx, 20);
			pen.Color = Color.Yellow;
			g.DrawLine(pen, cx, cy - 5, cx - 15, cy - 50);

			using (Font f = new Font("Tahoma", 9, FontStyle.Bold)) g.DrawString("N", f, Brushes.Yellow, cx - 32, cy - 80);
			// Placed relative to the chart width, e.g. cx 240 gives x = 480 - 94 = 386.
			using (Font f = new Font("Tahoma", 7, FontStyle.Bold)) g.DrawString("Azimuth", f, Brushes.White, cx * 2 - 94, 0);
			g.DrawImage(SatPict, 0, 0);
			pen.Color = Color.Gold;
			pen.Dispose();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			int SatsLength;
			int Azimuth, Strength;
			double Rt, x, y;
			Color c;
			string SatId;

			if (Sats == null)
			{
				// With no array the count reads 0 and no satellites or hit rectangles are
				// produced, so taps do nothing.
				using (Font f = new Font("Tahoma", 18, FontStyle.Bold)) g.DrawString("0", f, Brushes.DarkOrange, 64, 4);
				return;
			}
			else
			{
				SatsLength = Sats.Length;
				using (Font f = new Font("Tahoma", 18, FontStyle.Bold)) g.DrawString(SatsLength.ToString(), f, Brushes.DarkOrange, 64, 4);
			}
			Locs = new Rectangle[SatsLength];
			for (int i = 0; i < SatsLength; i++)
			{
				Azimuth = Sats[i].Azimuth;
				// Degrees to radians; sin gives the east offset and cos the north offset,
				// subtracted below because screen y grows downward. Azimuth 90 gives x = 160, y =
				// 0, a 26-pixel circle at (cx + 147, cy - 13). Elevation plays no part in the
				// position.
				Rt = Math.PI * Azimuth / 180;
				x = Math.Sin(Rt) * (160);
				y = Math.Cos(Rt) * (160);
				Strength = Sats[i].SignalStrength;

				// Bands: below 15 gray, 15 to 24 blue, 25 to 29 green, 30 and up red; ShowInfo
				// labels from the same cut points.
				c = Color.Red;
				if (Strength < 15) c = Color.Gray;
				else if (Strength < 25) c = Color.Blue;
				else if (Strength < 30) c = Color.Green;

				Locs[i] = new Rectangle(cx + (int)x - 13, cy - (int)y - 13, 26, 26);
				using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, Locs[i].X, Locs[i].Y, 26, 26);
				SatId = Sats[i].Id.ToString();
				// A leading space roughly centres a one-digit id in the 26-pixel circle.
				if (SatId.Length == 1) SatId = ' ' + SatId;
				using (Font f = new Font("Tahoma", 7, FontStyle.Bold)) g.DrawString(SatId, f, Brushes.White, Locs[i].X +1, Locs[i].Y +1);
				g.DrawEllipse(Pens.White, Locs[i].X, Locs[i].Y, 26, 26);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			bool w480 = this.Width > 480;
			// Width alone above 640 also counts. E.g. 800x480 gives cx 240, cy 190 with labels in
			// a column from x 480; 480x640 gives cx 240, cy 190 with labels below at y 380.
			bool h640 = this.Width > 640 || this.Height > 640;
			if (w480)
			{
				if (h640)
				{
					cx = 240;
					cy = 190;
				}
				else
				{
					cx = 210;
					cy = 190;
				}
				satTitle.Size = new Size(this.Width - cx * 2, 30);
				satTitle.Location = new Point(cx * 2, 10);
				satInfo.Size = new Size(this.Width - cx * 2 - 1, 105);
				satInfo.Location = new Point(cx * 2, 40);
				devTitle.Size = new Size(this.Width - cx * 2, 30);
				devTitle.Location = new Point(cx * 2, 155);
				devInfo.Size = new Size(this.Width - cx * 2 - 1, 105);
				devInfo.Location = new Point(cx * 2, 185);
			}
			else
			{
				if (h640)
				{
					cx = 240;
					cy = 220;
				}
				else
				{
					cx = 240;
					cy = 190;
				}
				satTitle.Size = new Size(225, 30);
				satTitle.Location = new Point(10, cy * 2);
				satInfo.Size = new Size(224, 105);
				satInfo.Location = new Point(10, cy * 2 + 30);
				devTitle.Size = new Size(225, 30);
				devTitle.Location = new Point(245, cy * 2);
				devInfo.Size = new Size(224, 105);
				devInfo.Location = new Point(245, cy * 2 + 30);
			}
		}
		
		protected override void OnEnabledChanged(EventArgs e)
		{
		}

		protected override void OnMouseDown(MouseEventArgs m)
		{
			if (Locs == null) return;

			for (int i = 0; i < Locs.Length; i++)
			{
				// Where circles overlap, the lowest index wins.
				if (Locs[i].Contains(m.X, m.Y)){
				ShowInfo(i);
				break;
				}
			}
		}

		public void Update(Satellite[] satellites, string devname)
		{
			// Returns here only when given the array already shown; a new array, even of the same
			// length, redraws the chart and renews Locs and devInfo.
			if (satellites != null && 
				Sats != null && 
				satellites == Sats) return;

			Sats = satellites;
			// Cleared so taps cannot hit stale positions; Refresh paints synchronously and
			// rebuilds them.
			Locs = null; 
			this.Refresh();

			// satInfo is reset only when no array is given; otherwise the last shown details stay.
			if (Sats == null) satInfo.Text = "Tap a satellite to\nobtain info";
			if (devname == "") devInfo.Text = "No device info\navailable";
			else devInfo.Text = devname;
		}

		/// <summary>
		/// SatIndex must be valid for Sats; taps pass an index into Locs, which OnPaint sizes from
		/// Sats. Strength below 15 reads weak, 15 to 24 avrg, 25 and above good.
		/// </summary>
		public void ShowInfo(int SatIndex)
		{
			string s = " (weak)";
			if (Sats[SatIndex].SignalStrength >= 15) s = " (avrg)";
			if (Sats[SatIndex].SignalStrength >= 25) s = " (good)";
			if (Sats[SatIndex].SignalStrength >= 30) s = " (good)";
			satInfo.Text = 
				"SatID: " + Sats[SatIndex].Id.ToString() + "\n" +
				"Azimuth: " + Sats[SatIndex].Azimuth.ToString() + "\n" +
				"Elevation: " + Sats[SatIndex].Elevation.ToString() + "\n" +
				"Signal: " + Sats[SatIndex].SignalStrength.ToString() + s + "\n";
		}
	}
}
