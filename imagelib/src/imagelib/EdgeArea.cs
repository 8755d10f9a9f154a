/*
 * Holds two boundaries. Each is a list of points that keeps its own bounding box up to date as
 * points are added, and each point carries bit flags for the sides of a region it lies on.
 */
using System.Collections.Generic;

namespace imagelib
{
    public struct EdgeArea
    {
        public struct BoundaryPoint
        {
            public uint _type;
            public int _x;
            public int _y;

            /// <summary>
            /// Being private, this constructor is usable only inside the struct, so points
            /// elsewhere start from the default value and get their fields set directly.
            /// </summary>
            private BoundaryPoint(uint type, int x, int y)
            {
                _type = type;
                _x = x;
                _y = y;
            }
        }

        public class Boundary : List<BoundaryPoint>
        {
            public int _minX;
            public int _maxX;
            public int _minY;
            public int _maxY;

            /// <summary>
            /// Bounds start inverted so the first added point sets all four; an empty boundary
            /// keeps these extremes.
            /// </summary>
            public Boundary()
            {
                _minX = _minY = int.MaxValue;
                _maxX = _maxY = int.MinValue;
            }

            /// <summary>
            /// This hides List.Add, so bounds update only when adding through a Boundary reference.
            /// Insert, AddRange or a List-typed reference bypass them.
            /// </summary>
            public new void Add(BoundaryPoint point)
            {
                base.Add(point);

                _minX = System.Math.Min(_minX, point._x);
                _maxX = System.Math.Max(_maxX, point._x);
                _minY = System.Math.Min(_minY, point._y);
                _maxY = System.Math.Max(_maxY, point._y);
            }
        }

        /// <summary>
        /// Single bits, so a corner combines two sides: UL is 0x4 | 0x1 = 0x5.
        /// </summary>
        public const uint LeftBoundary = 0x1;
        public const uint RightBoundary = 0x2;
        public const uint TopBoundary = 0x4;
        public const uint BottomBoundary = 0x8;

        /// <summary>
        /// The sides a boundary point lies on; a corner is the union of its two sides.
        /// </summary>
        public enum PointType : uint
        {
            LEFT = LeftBoundary,
            RIGHT = RightBoundary,
            UP = TopBoundary,
            DOWN = BottomBoundary,
            UL = UP | LEFT,
            UR = UP | RIGHT,
            DL = DOWN | LEFT,
            DR = DOWN | RIGHT
        }

        public Boundary _boundary1;
        public Boundary _boundary2;
    }
}
