using System;
using System.Collections.Generic;
using DetectTetragon;
using imagelib;
using Xunit;

namespace PerfectScan.Tests
{
    public class ImagelibTests
    {
        const int Dark = 0x202020;
        const int Bright = 0xf0f0f0;

        // Corners in the order top-left, top-right, bottom-right, bottom-left.
        static int[] DrawQuad(int width, int height, double[,] corners)
        {
            var pixels = new int[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = Inside(corners, x, y) ? Bright : Dark;
            return pixels;
        }

        static bool Inside(double[,] c, double x, double y)
        {
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                double cross = (c[j, 0] - c[i, 0]) * (y - c[i, 1]) - (c[j, 1] - c[i, 1]) * (x - c[i, 0]);
                if (cross < 0)
                    return false;
            }
            return true;
        }

        static double[,] Scaled(int width, int height)
        {
            return new double[,] {
                { 0.20 * width, 0.15 * height }, { 0.82 * width, 0.20 * height },
                { 0.78 * width, 0.85 * height }, { 0.15 * width, 0.80 * height } };
        }

        static void AssertNear(double[,] corners, int i, double x, double y)
        {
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
            Assert.Null(result);
        }

        [Fact]
        public void TetragonDetectorFindsThePagesCorners()
        {
            var corners = Scaled(640, 480);
            var bitmap = new SimpleBitmap<int>(640, 480);
            Array.Copy(DrawQuad(640, 480, corners), bitmap.Pixels, bitmap.Pixels.Length);

            List<System.Windows.Point> vertices = new TetragonDetector(null).DetectVertices(bitmap);

            Assert.Equal(4, vertices.Count);
            for (int i = 0; i < 4; i++)
                AssertNear(corners, i, vertices[i].X, vertices[i].Y);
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
            Assert.Equal(58, result.Height);
            Assert.All(result.Data, p => Assert.Equal(Bright, p));
        }
    }
}
