/*
 * Declares two plain value types: an edge given by two integer endpoints, and four named corner
 * points.
 */
using System.Windows;


namespace imagelib
{
    public struct EdgeXY
    {
        public int _x0;
        public int _y0;
        public int _x1;
        public int _y1;
    }

    public struct Rectangle
    {
        public Point topLeft;
        public Point topRight;
        public Point bottomLeft;
        public Point bottomRight;
    }
}
