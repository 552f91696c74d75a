/*
 * Draws a sky view of GPS satellites on a panel: a fixed dot background, an earth image, four
 * rings, a north line with a compass needle, a title, a GPS icon and the satellite count, then one
 * coloured, numbered disc per satellite. Update stores the satellite array and forces a repaint,
 * and OnPaint reads that array. ShowSatInfo reads the same array, so Update must first have
 * supplied a non-null array that holds the requested index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LiteTrack.Properties;
using CustomGPS;

namespace Custom
{
	public class SatsMap : Panel
	{
		private CustomGPS.Satellite[] Sats;
		private Image satPict;
		private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

		public SatsMap()
		{
			base.Size = new Size(480, 480);
			// The GPS icon is loaded once here and reused on every paint, unlike the earth image,
			// which is loaded and disposed on each paint.
			this.satPict = ((Image)(resources.GetObject("ImaSat")));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			int w = base.ClientSize.Width;
			int h = base.ClientSize.Height;
			int cx = base.ClientSize.Width / 2;
			int cy = base.ClientSize.Height / 2;
			g.Clear(Color.Black);

			Pen pen = new Pen(Color.White, 1);
			g.DrawRectangle(pen, cx - 60, cy - 70, 1, 1);
			g.DrawRectangle(pen, cx - 90, cy - 40, 1, 1);
			g.DrawRectangle(pen, cx - 190, cy - 10, 1, 1);
			pen.Color = Color.Yellow;
			g.DrawRectangle(pen, cx + 135, cy - 130, 1, 1);
			g.DrawRectangle(pen, cx - 55, cy + 75, 1, 1);
			g.DrawRectangle(pen, cx + 118, cy - 74, 1, 1);
			pen.Color = Color.Orange;
			g.DrawRectangle(pen, cx - 100, cy + 95, 1, 1);
			g.DrawRectangle(pen, cx - 38, cy - 148, 1, 1);
			g.DrawRectangle(pen, cx + 168, cy - 100, 1, 1);
			pen.Color = Color.Azure;
			g.DrawRectangle(pen, cx - 78, cy - 160, 1, 1);
			g.DrawRectangle(pen, cx + 120, cy + 90, 1, 1);
			g.DrawRectangle(pen, cx - 185, cy + 180, 1, 1);
			Image earth = (Image)resources.GetObject("ImaEarth");
			g.DrawImage(earth, (w / 2 - 31), (h / 2 - 31));
			earth.Dispose();

			pen.Color = Color.MidnightBlue;
			pen.Width = 3;
			g.DrawEllipse(pen, w / 2 - 50, h / 2 - 50, 100, 100);
			g.DrawEllipse(pen, w / 2 - 85, h / 2 - 85, 170, 170);
			g.DrawEllipse(pen, w / 2 - 120, h / 2 - 120, 240, 240);
			g.DrawEllipse(pen, w / 2 - 160, h / 2 - 160, 320, 320);
			pen.Color = Color.SkyBlue;
			pen.Width = 1;

			//Dessin du NORD
			g.DrawLine(pen, cx, cy, cx, 20);

			// Dessin d'une aiguille de Boussole
			pen.Color = Color.Yellow;
			g.DrawLine(pen, cx, cy - 5, cx - 15, cy - 50);
			Font font = new Font("", 9, FontStyle.Bold);
			SolidBrush brush = new SolidBrush(Color.Yellow);
			g.DrawString("N", font, brush, cx - 18 - 14, cy - 30 - 50);
			font.Dispose();

			// Affichage du titre "Azimuth"
			font = new Font("", 7, FontStyle.Bold);
			brush.Color = Color.White;
			g.DrawString("Azimuth", font, brush, this.Width - 84, 0);

			// Affichage du symbole GPS
			g.DrawImage(satPict, 0, 0);

			Font count = new Font("", 18, FontStyle.Bold);
			brush.Color = Color.DarkOrange;
			// With no array yet, the count shows 0 and every drawing object is disposed before the
			// early return. An empty array also shows 0 but draws no discs.
			if (Sats == null)
			{
				g.DrawString("0", count, brush, 64.0F, 4.0F); 
				count.Dispose(); font.Dispose(); brush.Dispose(); pen.Dispose();
				return;
			}
			
			int SatCount = Sats.Length;
			g.DrawString(SatCount.ToString(), count, brush, 64.0F, 4.0F);
			count.Dispose();
			
			for (int i = 0; i < SatCount; i++)
			{
				int az = Sats[i].Azimuth;
				// Azimuth degrees become a point on a 160-pixel circle around the centre, and y is
				// subtracted because screen y grows downward. For example, azimuth 0 gives x 0 and
				// y 160, so the disc is straight above the centre, and azimuth 90 gives x 160 and
				// y about 0, so it is to the right.
				double rad = (Math.PI * az) / 180;
				double x = Math.Sin(rad) * 160;
				double y = Math.Cos(rad) * 160;

				int SS = Sats[i].SignalStrength;
				// Signal bands: below 15 is gray, 15 to 24 is blue, 25 to 29 is green and 30 or
				// more stays red. For example, 27 gives green.
				Color brushColor = Color.Red;
				if (SS < 15) brushColor = Color.Gray;
				else if (SS < 25) brushColor = Color.Blue;
				else if (SS < 30) brushColor = Color.Green;

				brush.Color = brushColor;
				// The disc is 26 pixels wide, so the offset of 13 centres it on the computed
				// point.
				g.FillEllipse(brush, cx + (int)x - 13, cy - (int)y - 13, 26, 26);
				string TheId = Sats[i].Id.ToString();
				// Pour parer au bug de SizetoFit
				if (TheId.Length == 1) TheId = ' ' + TheId;
				brush.Color = Color.White;
				g.DrawString(TheId, font, brush, (float)(cx + (int)x - 12), (float)(cy - (int)y - 12));
				g.DrawEllipse(pen, cx + (int)x - 13, cy - (int)y - 13, 26, 26);
			}
			font.Dispose(); brush.Dispose(); pen.Dispose();
		}

		/// <summary>
		/// With no base call, handlers attached to this event are not raised.
		/// </summary>
		protected override void OnEnabledChanged(EventArgs e)
		{
		}

		/// <summary>
		/// With no base call, Click handlers on this panel are not raised.
		/// </summary>
		protected override void OnClick(EventArgs e)
		{
		}

		public void Update(CustomGPS.Satellite[] satellites)
		{
			Sats = satellites;
			// Refresh repaints at once, so OnPaint runs with the new array.
			Refresh();
		}

		public void ShowSatInfo(int SatIndex)
		{
			string signal = " (weak)";
			// Each later check overwrites the earlier label: below 15 is weak, 15 to 24 is avrg
			// and 25 or more is good.
			if (Sats[SatIndex].SignalStrength >= 15)
				signal = " (avrg)";
			if (Sats[SatIndex].SignalStrength >= 25)
				signal = " (good)";
			if (Sats[SatIndex].SignalStrength >= 30)
				signal = " (good)";

			MessageBox.Show("\nSatellite Azimuth: " + Sats[SatIndex].Azimuth.ToString() + "\nSatellite Elevation: " + Sats[SatIndex].Elevation.ToString() + "\nSignal Strength: " + Sats[SatIndex].SignalStrength.ToString() + signal, " [SatID" + Sats[SatIndex].Id.ToString() + "] INFO CHART" );
		}
	}
}
