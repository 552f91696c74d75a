namespace Custom
{
    /// <summary>
    /// A point in degrees: X is the longitude, Y the latitude.
    /// </summary>
    public struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// An area in degrees: X1 west, Y1 north, X2 east, Y2 south.
    /// </summary>
    public struct AreaD
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
    }
}
