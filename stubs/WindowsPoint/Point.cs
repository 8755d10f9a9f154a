// Stand-in for the phone framework's System.Windows.Point (Silverlight for Windows Phone), for the
// net10.0 build of DetectTetragon only; the phone build uses the real one.
namespace System.Windows
{
    public struct Point
    {
        private double _x;
        private double _y;

        public Point(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public double X
        {
            get { return _x; }
            set { _x = value; }
        }

        public double Y
        {
            get { return _y; }
            set { _y = value; }
        }
    }
}
