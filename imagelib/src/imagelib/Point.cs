using System;
using System.Linq;

/*
 * A point is what you think it is. A point in a 2-dimensional space. Since sometimes a floating point precision is needed I
 * made the decision to go with 'double'. If many Points are used or stored - as for example in an image - then it is better to
 * use a custom type.
 */
namespace imagelib
{
    /// <summary>
    /// Uses double-precision coordinates so that interpolated, sub-pixel positions can be stored.
    /// </summary>
    public struct Point
    {
        public double x;
        public double y;

        /*
         * Calculates the euclidean distance from one point to another
         */
        public static double Distance(Point p1, Point p2)
        {
            double dx = p1.x - p2.x;
            double dy = p1.y - p2.y;
            
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
