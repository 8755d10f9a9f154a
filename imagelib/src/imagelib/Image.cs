/*
 * Stores a width×height grid of values of any type in one flat row-major array, and resamples a
 * four-cornered region of such a grid into an upright image. ExtractRectangle picks the output
 * size from the side lengths of the region. It then walks down the region's left and right sides
 * row by row and steps across each row, taking the nearest input pixel for every output pixel.
 */
using System;
using System.Linq;

namespace imagelib
{
    public class Image<T>
    {
        private int _width;
        private int _height;
        /// <summary>
        /// Pixels in row-major order: the value at column x, row y sits at index y * _width + x,
        /// which is how ExtractRectangle reads and writes it.
        /// </summary>
        private T[] _data;

        public Image(int width, int height)
        {
            _width      = width;
            _height     = height;
            _data       = new T[_width * _height];
        }
        /// <summary>
        /// Keeps the given array itself rather than a copy, so writes through Data and through the
        /// caller's array reach the same pixels; the array has to hold width * height values in
        /// row-major order.
        /// </summary>
        public Image(int width, int height, T[] data)
        {
            _width      = width;
            _height     = height;
            _data       = data;
        }

        /// <summary>
        /// Makes an independent copy: a new array of Width * Height elements filled by Array.Copy,
        /// so later changes to either image do not reach the other.
        /// </summary>
        public Image(Image<T> original)
        {
            _width = original.Width;
            _height = original.Height;
            _data = new T[_width * _height];
            Array.Copy(original.Data, _data, _data.Length);
        }

        public int Width
        {
            get
            {
                return _width;
            }
        }
        public int Height
        {
            get
            {
                return _height;
            }
        }
        /// <summary>
        /// Returns the internal array, not a copy, so writing into it changes this image.
        /// </summary>
        public T[] Data
        {
            get
            {
                return _data;
            }
        }

        /// <summary>
        /// Reads the corners as topLeft, topRight, bottomRight, bottomLeft and fills outImage in
        /// row-major order, one output row per step down the left and right sides.
        /// </summary>
        public static Boolean ExtractRectangle<T0>(Image<T0> inImage, Rectangle rectangle, out Image<T0> outImage)
        {
            double topSide     = Point.Distance(rectangle.topLeft,     rectangle.topRight);
            double rightSide   = Point.Distance(rectangle.topRight,    rectangle.bottomRight);
            double bottomSide  = Point.Distance(rectangle.bottomRight, rectangle.bottomLeft);
            double leftSide    = Point.Distance(rectangle.bottomLeft,  rectangle.topLeft);
            double horizontalSize = Math.Max(topSide, bottomSide);
            double verticalSize   = Math.Max(leftSide, rightSide);
            double aspectRatio = (((topSide + bottomSide) / 2.0) / ((rightSide + leftSide) / 2.0));

            int newWidth;
            int newHeight;
            // Example: sides top 200, bottom 180, left 100, right 120 give horizontalSize 200,
            // verticalSize 120 and aspectRatio 190/110 ≈ 1.727; 200/120 ≈ 1.667 is not larger, so
            // newHeight = 120 and newWidth = round(1.727 × 120) = 207.
            if ((horizontalSize / verticalSize) > aspectRatio)
            {
                newWidth = (int)Math.Round(horizontalSize);
                newHeight = (int)Math.Round(horizontalSize / aspectRatio);
            }
            else
            {
                newHeight = (int)Math.Round(verticalSize);
                newWidth = (int)Math.Round(aspectRatio * verticalSize);
            }

            // now extract it
            outImage = new Image<T0>(newWidth, newHeight);
            // Per-row moves of the left side (topLeft toward bottomLeft) and of the right side
            // (topRight toward bottomRight), with each side's length spread over newHeight rows.
            double leftSideStepX    = (double)(rectangle.bottomLeft.x - rectangle.topLeft.x) / (double)newHeight;
            double leftSideStepY    = (double)(rectangle.bottomLeft.y - rectangle.topLeft.y) / (double)newHeight;
            double rightSideStepX   = (double)(rectangle.bottomRight.x - rectangle.topRight.x) / (double)newHeight;
            double rightSideStepY   = (double)(rectangle.bottomRight.y - rectangle.topRight.y) / (double)newHeight;
            int topLeftIndex        = 0;
            double leftSideX        = rectangle.topLeft.x;
            double leftSideY        = rectangle.topLeft.y;
            double rightSideX       = rectangle.topRight.x;
            double rightSideY       = rectangle.topRight.y;
            // Step along a row for the first row: the vector from topLeft to topRight divided by
            // newWidth.
            double topSideStepX     = (double)(rightSideX - leftSideX) / (double)newWidth;
            double topSideStepY     = (double)(rightSideY - leftSideY) / (double)newWidth;
            // Change of the row step from one row to the next; on row y the step equals (topRight
            // − topLeft + y × (rightSideStep − leftSideStep)) / newWidth, the current
            // left-to-right vector split into newWidth parts, so rows follow a region that
            // narrows, widens or turns from top to bottom.
            double interpolationPlusY = (rightSideStepY - leftSideStepY) / newWidth;
            double interpolationPlusX = (rightSideStepX - leftSideStepX) / newWidth;
            for (int y = 0; y < newHeight; ++y) 
            {
                // these index offsets are there so we dont have to deal with point == bottom/right borders
                // points must lie inside the border, no two points can lie on the same border line
                // or in worse wording: we pray that points lie inside the borders!
                double x = leftSideX + 0.5;
                // Adding 0.5 before the int casts turns truncation into rounding for nonnegative
                // coordinates, e.g. 12.6 becomes 13.1 and selects column 13.
                double yint = leftSideY + 0.5;
                for (int targetX = 0; targetX < newWidth; ++targetX)
                {
                    // The truncated coordinates select one input pixel, and topLeftIndex advances
                    // through the output in the same row-major order as the loops.
                    outImage._data[topLeftIndex] = inImage._data[(int)yint * inImage._width + (int)x];

                    x += topSideStepX;
                    yint += topSideStepY;
                    topLeftIndex++;
                }

                leftSideX           += leftSideStepX;
                leftSideY           += leftSideStepY;
                rightSideX          += rightSideStepX;
                rightSideY          += rightSideStepY;
                topSideStepX        += interpolationPlusX;
                topSideStepY        += interpolationPlusY;
            }

            return true;
        }
    }
}
