using System;
using System.Drawing;
using System.Globalization;
using Custom;
using Xunit;

namespace LiteTrack.Tests
{
    /// <summary>
    /// The map rules of Custom.Mtd that the map jobs rest on: projections, tiles, the view, numbers
    /// and distances.
    /// </summary>
    public class MapRulesTests
    {
        // The default world map (linear degrees) and a 5x5 tile canvas of zoom 10 around Rome
        // (Web Mercator, bounded by the edges of tiles 545..549 and 378..382).
        private static readonly Size World = new Size(1024, 512);
        private static readonly Size Canvas = new Size(1280, 1280);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APointGoesToTheMapAndBack(bool wgs)
        {
            double w = -180, n = 90, e = 180, s = -90;
            Size size = World;
            if (!wgs)
            {
                PointD nw = Mtd.TileXYToCoords(545, 378, 10), se = Mtd.TileXYToCoords(550, 383, 10);
                w = nw.X; n = nw.Y; e = se.X; s = se.Y;
                size = Canvas;
            }
            Point p = Mtd.CoordsToMapPoint(size, w, n, e, s, 12.4964, 41.9028, wgs);
            PointD c = Mtd.MapPointToCoords(size, w, n, e, s, p.X, p.Y, wgs);
            // Back to the pixel's north-west corner: within one pixel of the point, never past it.
            Assert.InRange(12.4964 - c.X, 0, (e - w) / size.Width);
            Assert.InRange(c.Y - 41.9028, 0, (n - s) / size.Height * 1.5);
            Assert.Equal(p, Mtd.CoordsToMapPoint(size, w, n, e, s, c.X, c.Y, wgs));
            if (wgs) Assert.Equal(new Point(547, 136), p);
            // On the tile canvas the Mercator pixel is the place inside the tiles, as TerrMap
            // draws it, and the level-wide pixel counts from the first tile the same way.
            else
            {
                PointD t = Mtd.CoordsToTileXY(12.4964, 41.9028, 10);
                Assert.Equal(new Point((int)((t.X - 545) * 256), (int)((t.Y - 378) * 256)), p);
                Assert.Equal(new Point(p.X + 256, p.Y + 512), Mtd.CoordsToMapPoint(12.4964, 41.9028, 544, 376, 10));
            }
        }

        [Fact]
        public void ATileGoesToItsCornerAndBack()
        {
            PointD t = Mtd.CoordsToTileXY(12.4964, 41.9028, 10);
            Assert.Equal(547, (int)t.X);
            Assert.Equal(380, (int)t.Y);
            PointD nw = Mtd.TileXYToCoords(547, 380, 10);
            PointD se = Mtd.TileXYToCoords(548, 381, 10);
            Assert.True(nw.X <= 12.4964 && 12.4964 < se.X && se.Y < 41.9028 && 41.9028 <= nw.Y);
            PointD back = Mtd.CoordsToTileXY(nw.X, nw.Y, 10);
            Assert.Equal(547, back.X, 9);
            Assert.Equal(380, back.Y, 9);
            // The whole level spans the Mercator square.
            Assert.Equal(-180, Mtd.TileXYToCoords(0, 0, 3).X, 9);
            Assert.Equal(85.0511, Mtd.TileXYToCoords(0, 0, 3).Y, 4);
        }

        [Theory]
        [InlineData(false, 100)]
        [InlineData(true, 50)]
        public void AViewPixelGoesToTheMapAroundTheCentre(bool z2x, int shift)
        {
            Size view = new Size(480, 640);
            PointD centre = Mtd.ClipPointToCoords(World, -180, 90, 180, -90, 547, 136, true, z2x, view, 240, 320);
            PointD off = Mtd.ClipPointToCoords(World, -180, 90, 180, -90, 547, 136, true, z2x, view, 340, 420);
            Assert.Equal(Mtd.MapPointToCoords(World, -180, 90, 180, -90, 547, 136, true), centre);
            Assert.Equal(new Point(547 + shift, 136 + shift), Mtd.CoordsToMapPoint(World, -180, 90, 180, -90, off.X, off.Y, true));

            // The clipper shows the same: map pixel (cx + shift, cy + shift) at view (340, 420);
            // where the map ends the view is cleared.
            Bitmap map = new Bitmap(World.Width, World.Height);
            Graphics.FromImage(map).Clear(Color.Blue);
            map.SetPixel(547 + shift, 136 + shift, Color.Red);
            Bitmap clip = new Bitmap(view.Width, view.Height);
            Mtd.MapClipper(map, clip, 547, 136, z2x, true);
            Assert.Equal(Color.Red.ToArgb(), clip.GetPixel(340, 420).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), clip.GetPixel(240, 320).ToArgb());
            Assert.Equal(Color.White.ToArgb(), clip.GetPixel(240, 320 - 136 * (z2x ? 2 : 1) - 1).ToArgb());
        }

        [Fact]
        public void NumbersReadEitherDecimalMarkAndRefuseText()
        {
            Assert.Equal(12.5, Mtd.StringToDouble("12.5"));
            Assert.Equal(-12.5, Mtd.StringToDouble("-12,5"));
            Assert.Equal(2375.5f, Mtd.StringToFloat("2375,5"));
            Assert.Equal(0.75f, Mtd.StringToFloat("0.75"));
            Assert.Throws<FormatException>(() => Mtd.StringToDouble("north"));
            Assert.Throws<FormatException>(() => Mtd.StringToFloat(""));
            Assert.Equal(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, Mtd.FixPoint("."));
        }

        [Fact]
        public void DistancesAreOnTheEarthsSurface()
        {
            // Rome to Paris is about 1105 km; a degree along the equator about 111.2 km.
            Assert.Equal(1105, Mtd.CalcDistance(12.4964, 41.9028, 2.3522, 48.8566), 0);
            Assert.Equal(111.19, Mtd.CalcDistance(0, 0, 1, 0), 2);
            Assert.Equal(0, Mtd.CalcDistance(12.5, 41.9, 12.5, 41.9));
        }
    }
}
