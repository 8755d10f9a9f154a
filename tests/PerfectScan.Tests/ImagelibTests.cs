/*
 * Tests imagelib's page finding and resampling on synthetic images. DrawQuad paints a bright
 * quadrilateral on a dark ground from four corners. The detectors must then report those corners
 * within 4 pixels on each axis, as AssertNear checks. The other tests compare gradient, resizing,
 * area downscaling and rectangle extraction with values worked out by hand or by the whole-image
 * routine. Scaled and Quad take corners as top-left, top-right, bottom-right, bottom-left, while
 * RectangleExtractor returns top-left, top-right, bottom-left, bottom-right.
 */
using System;
using System.Collections.Generic;
using DetectTetragon;
using imagelib;
using Xunit;

namespace PerfectScan.Tests
{
    public class ImagelibTests
    {
        /// <summary>
        /// Both levels repeat one byte in each of three places, so both are grey.
        /// </summary>
        const int Dark = 0x202020;
        const int Bright = 0xf0f0f0;

        // Corners in the order top-left, top-right, bottom-right, bottom-left.
        static int[] DrawQuad(int width, int height, double[,] corners)
        {
            // Row-major: the pixel at (x, y) sits at y × width + x.
            var pixels = new int[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = Inside(corners, x, y) ? Bright : Dark;
            return pixels;
        }

        static bool Inside(double[,] c, double x, double y)
        {
            // Each edge i→j is crossed with the vector to the point; with corners going clockwise
            // on screen (y down), a point inside gives no negative value, and a point on an edge
            // counts as inside. E.g. for Scaled(640, 480) the edge (128, 72)→(524.8, 96) and
            // centre (320, 240) give 396.8 × 168 − 24 × 192 > 0.
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                double cross = (c[j, 0] - c[i, 0]) * (y - c[i, 1]) - (c[j, 1] - c[i, 1]) * (x - c[i, 0]);
                if (cross < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A tilted page at fixed fractions of the size, so every size gets the same shape.
        /// </summary>
        static double[,] Scaled(int width, int height)
        {
            return new double[,] {
                { 0.20 * width, 0.15 * height }, { 0.82 * width, 0.20 * height },
                { 0.78 * width, 0.85 * height }, { 0.15 * width, 0.80 * height } };
        }

        static void AssertNear(double[,] corners, int i, double x, double y)
        {
            // Accepts up to 4 pixels of error on each axis.
            Assert.InRange(x, corners[i, 0] - 4, corners[i, 0] + 4);
            Assert.InRange(y, corners[i, 1] - 4, corners[i, 1] + 4);
        }

        [Theory]
        [InlineData(640, 480)]
        [InlineData(300, 200)]
        public void RectangleExtractorFindsThePagesCorners(int width, int height)
        {
            var corners = Scaled(width, height);
            RectangleExtractionResult result;
            RectangleExtractor.ExtractRectangle(new Image<int>(width, height, DrawQuad(width, height, corners)), out result);

            Assert.True(result.IsValid);
            // Nodes come as top-left, top-right, bottom-left, bottom-right.
            AssertNear(corners, 0, result._nodes[0]._x, result._nodes[0]._y);
            AssertNear(corners, 1, result._nodes[1]._x, result._nodes[1]._y);
            AssertNear(corners, 3, result._nodes[2]._x, result._nodes[2]._y);
            AssertNear(corners, 2, result._nodes[3]._x, result._nodes[3]._y);
        }

        [Fact]
        public void RectangleExtractorGivesUpOnAnImageUnder64Pixels()
        {
            RectangleExtractionResult result;
            RectangleExtractor.ExtractRectangle(new Image<int>(40, 30), out result);
            // A too-small image gives no result at all, not one whose IsValid is false.
            Assert.Null(result);
        }

        [Fact]
        public void TetragonDetectorFindsThePagesCorners()
        {
            var corners = Scaled(640, 480);
            var bitmap = new SimpleBitmap<int>(640, 480);
            Array.Copy(DrawQuad(640, 480, corners), bitmap.Pixels, bitmap.Pixels.Length);

            // Vertices come back in the same order as the corners, so index i is compared with
            // corner i.
            List<System.Windows.Point> vertices = new TetragonDetector(null).DetectVertices(bitmap);

            Assert.Equal(4, vertices.Count);
            for (int i = 0; i < 4; i++)
                AssertNear(corners, i, vertices[i].X, vertices[i].Y);
        }

        [Fact]
        public void TetragonDetectorPutsAMissingSideOnTheImagesBorder()
        {
            // The page runs off the left of a small image, so its left side is the border.
            var corners = new double[,] { { -60, 30 }, { 246, 40 }, { 234, 170 }, { -60, 160 } };
            var bitmap = new SimpleBitmap<int>(300, 200);
            Array.Copy(DrawQuad(300, 200, corners), bitmap.Pixels, bitmap.Pixels.Length);

            List<System.Windows.Point> vertices = new TetragonDetector(null).DetectVertices(bitmap);

            // The expected left vertices are where the top and bottom edges meet x = 0. The top
            // edge (−60, 30)→(246, 40) is at y ≈ 31.96 there, and the bottom edge (−60, 160)→(234,
            // 170) is at y ≈ 162.04; both are within 4 of 30 and 160.
            AssertNear(new double[,] { { 0, 30 } }, 0, vertices[0].X, vertices[0].Y);
            AssertNear(corners, 1, vertices[1].X, vertices[1].Y);
            AssertNear(new double[,] { { 0, 160 } }, 0, vertices[3].X, vertices[3].Y);
        }

        [Fact]
        public void TopNPixelsKeepsOnlyTheBrighterOfTwoClosePixels()
        {
            var image = new Image<short>(50, 20);
            image.Data[10 * 50 + 10] = 100;
            image.Data[10 * 50 + 12] = 90;
            image.Data[10 * 50 + 40] = 50;
            var top = new TopNPixels(2, 5);

            top.GetTopNPixelsOnArea(image, 0, 0, 50, 20, 2, 5);

            // The 90 at x = 12 is brighter than the 50 at x = 40 but is dropped, as it lies two
            // pixels from the 100 at x = 10; so the kept pixels are at x = 10 and x = 40.
            Assert.Equal(new[] { 10, 40 }, new[] { top.Pixels[0]._x, top.Pixels[1]._x });
        }

        static int[] Numbered(int count)
        {
            var pixels = new int[count];
            for (int i = 0; i < count; i++)
                pixels[i] = (i * 37) % 256 * 0x010101;
            return pixels;
        }

        [Fact]
        public void SimpleGradientSqareCoversEveryPixelButTheFirstRowAndColumn()
        {
            var data = new short[5 * 4];
            for (int i = 0; i < data.Length; i++)
                data[i] = (short)(i * i % 17);
            Image<int> gradient;
            int maxGradient = 0;

            Processing.SimpleGradientSqare(new Image<short>(5, 4, data), out gradient, ref maxGradient);

            int expectedMax = 0;
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 5; x++)
                {
                    int i = y * 5 + x;
                    // Squared difference to the pixel above plus squared difference to the pixel
                    // to the left. E.g. i = 6 (x = 1, y = 1): data 2, above 1, left 8, giving 1 +
                    // 36 = 37.
                    int expected = x == 0 || y == 0 ? 0 : (data[i] - data[i - 5]) * (data[i] - data[i - 5]) + (data[i] - data[i - 1]) * (data[i] - data[i - 1]);
                    Assert.Equal(expected, gradient.Data[i]);
                    expectedMax = Math.Max(expectedMax, expected);
                }
            // maxGradient must come back as the largest gradient value.
            Assert.Equal(expectedMax, maxGradient);
        }

        [Fact]
        public void ResizeImageAveragesEveryInputRowWhenShrinking()
        {
            var pixels = new int[16];
            for (int i = 0; i < 16; i++)
                pixels[i] = 4 * i;
            Image<int> result;

            Processing.ResizeImage(new Image<int>(4, 4, pixels), 2, 2, out result);

            // Each output pixel is the mean of a 2×2 block: 0, 4, 16 and 20 give 10, and 40, 44,
            // 56 and 60 give 50.
            Assert.Equal(new[] { 10, 18, 42, 50 }, result.Data);
        }

        [Theory]
        [InlineData(1, 2, 1, 2)]
        [InlineData(1, 2, 4, 5)]
        [InlineData(0, 5, 4, 5)]
        public void GrayscaleAndDownscaleForGradientOnAreaRedoesJustThatArea(int minX, int maxX, int minY, int maxY)
        {
            var image = new Image<int>(10, 10, Numbered(100));
            Image<short> whole;
            Processing.GrayscaleAndDownscaleForGradient(image, 2, out whole);
            var area = new Image<short>(whole.Width, whole.Height);
            for (int i = 0; i < area.Data.Length; i++)
                area.Data[i] = -1;

            // The bounds include both ends, so the checks below count x = maxX and y = maxY as
            // inside.
            Processing.GrayscaleAndDownscaleForGradientOnArea(image, 2, minX, maxX, minY, maxY, area);

            for (int y = 0; y < whole.Height; y++)
                for (int x = 0; x < whole.Width; x++)
                {
                    bool inside = x >= minX && x <= maxX && y >= minY && y <= maxY;
                    Assert.Equal(inside ? whole.Data[y * whole.Width + x] : (short)-1, area.Data[y * whole.Width + x]);
                }
        }

        static imagelib.Rectangle Quad(double[,] c)
        {
            var r = new imagelib.Rectangle();
            r.topLeft.x = c[0, 0]; r.topLeft.y = c[0, 1];
            r.topRight.x = c[1, 0]; r.topRight.y = c[1, 1];
            r.bottomRight.x = c[2, 0]; r.bottomRight.y = c[2, 1];
            r.bottomLeft.x = c[3, 0]; r.bottomLeft.y = c[3, 1];
            return r;
        }

        [Fact]
        public void ExtractRectangleOfAnAxisAlignedRectangleCopiesItsPixels()
        {
            var pixels = new int[40 * 30];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = i;
            Image<int> result;
            // Width is 29 − 10 = 19 and height 19 − 5 = 14.
            Assert.True(Image<int>.ExtractRectangle(new Image<int>(40, 30, pixels), Quad(new double[,] { { 10, 5 }, { 29, 5 }, { 29, 19 }, { 10, 19 } }), out result));

            Assert.Equal(19, result.Width);
            Assert.Equal(14, result.Height);
            for (int y = 0; y < 14; y++)
                for (int x = 0; x < 19; x++)
                    Assert.Equal((y + 5) * 40 + x + 10, result.Data[y * 19 + x]);
        }

        [Fact]
        public void ExtractRectangleStraightensATrapezoid()
        {
            var corners = new double[,] { { 20, 10 }, { 80, 10 }, { 90, 60 }, { 10, 60 } };
            Image<int> result;
            // The page is drawn a pixel and a half wider than the marked corners, so that every
            // sample taken inside them is bright.
            var page = new double[,] { { 18.5, 8.5 }, { 81.5, 8.5 }, { 91.5, 61.5 }, { 8.5, 61.5 } };
            Image<int>.ExtractRectangle(new Image<int>(100, 70, DrawQuad(100, 70, page)), Quad(corners), out result);

            // The longer of top and bottom (80) sets the width, the mean aspect 70:51 the height.
            Assert.Equal(80, result.Width);
            // 80 × 51 / 70 ≈ 58.3, which gives 58 rows.
            Assert.Equal(58, result.Height);
            Assert.All(result.Data, p => Assert.Equal(Bright, p));
        }
    }
}
