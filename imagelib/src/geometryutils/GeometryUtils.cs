/*
 * Models 2D points and lines: SVector2d is a point or direction, and Line2dABC keeps a line as a*x
 * + b*y + c = 0. Methods turns those coefficients into a point-to-line distance. Lines can be
 * built from two points, shifted along their normal and intersected, which yields an SVector2d.
 */
using System;

namespace geometryutils
{
    public struct SVector2d
    {
        public double _x;
        public double _y;

        public SVector2d(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public SVector2d(SVector2d vector)
        {
            _x = vector._x;
            _y = vector._y;
        }

        private double Intensity
        {
            get { return Math.Sqrt(_x*_x + _y*_y); }
        }

        /// <summary>
        /// A zero vector is left unchanged rather than divided by zero.
        /// </summary>
        public void Normalize()
        {
            double intensity = Intensity;
            if (intensity != 0)
            {
                _x /= intensity;
                _y /= intensity;
            }
        }

        public static double ScalarProduct(SVector2d v1, SVector2d v2)
        {
            return v1._x*v2._x + v1._y*v2._y;
        }
    }

    internal class Line2dABC
    {
        public double _a;
        public double _b;
        public double _c;

        public Line2dABC(double a, double b, double c)
        {
            _a = a;
            _b = b;
            _c = c;
        }

        /// <summary>
        /// Both points satisfy the equation; (0, 0) and (1, 1) give a=1, b=-1, c=0, the line x - y
        /// = 0.
        /// </summary>
        public Line2dABC(double x0, double y0, double x1, double y1)
        {
            _a = y1 - y0;
            _b = x0 - x1;
            _c = x1*y0 - x0*y1;
        }

        public Line2dABC(Line2dABC line)
        {
            _a = line._a;
            _b = line._b;
            _c = line._c;
        }

        /// <summary>
        /// Shifts the line by distance, opposite the direction of (a, b): x = 0 (a=1, b=0, c=0)
        /// after Translate(2) becomes x = -2.
        /// </summary>
        public void Translate(double distance)
        {
            _c += distance*Math.Sqrt(_a*_a + _b*_b);
        }

        /// <summary>
        /// Uses Cramer's rule. A zero determinant means parallel or identical lines, reported as
        /// false with double.MaxValue in both coordinates. x - y = 0 and x + y - 2 = 0 give D = 2
        /// and (1, 1).
        /// </summary>
        public static bool LineIntersection(Line2dABC l1, Line2dABC l2, out SVector2d intersection)
        {
            double D = l1._a*l2._b - l1._b*l2._a;
            if (D == 0)
            {
                intersection = new SVector2d(double.MaxValue, double.MaxValue);
                return false;
            }
            double Dx = (l1._b*l2._c - l2._b*l1._c)/D;
            double Dy = (l2._a*l1._c - l1._a*l2._c)/D;
            intersection = new SVector2d(Dx, Dy);
            return true;

        }

    }

    internal class Methods
    {
        public static double PointToLineDistance(Line2dABC line, SVector2d vector)
        {
            return Math.Abs(line._a*vector._x + line._b*vector._y + line._c)/Math.Sqrt(line._a*line._a + line._b*line._b);
        }
    }
}
