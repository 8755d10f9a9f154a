/*
 * Reads a JPEG's frame header through jpeginfo and checks size, component count and precision, for
 * baseline and progressive files alike.
 */
using System.IO;
using Xunit;

namespace PerfectScan.Tests
{
    public class JpegInfoTests
    {
        [Theory]
        [InlineData("colour.jpg", 64u, 48u, 3)]
        [InlineData("grey.jpg", 40u, 60u, 1)]
        [InlineData("progressive.jpg", 64u, 48u, 3)]
        public void ReadsTheFrameOfABaselineOrProgressiveJpeg(string name, uint width, uint height, byte components)
        {
            var info = new jpeginfo.jpeginfo(TestData.Open(name));
            // Grey gives one component and colour gives three.
            Assert.True(info.IsJpeg);
            Assert.Equal(width, info.Width);
            Assert.Equal(height, info.Height);
            Assert.Equal(components, info.Components);
            Assert.Equal(8, info.Precision);
        }

        [Fact]
        public void BytesThatAreNotAJpegAreNotOne()
        {
            // A short byte run that is not a JPEG gives IsJpeg false and leaves Width at 0.
            var info = new jpeginfo.jpeginfo(new MemoryStream(new byte[] { 0x89, 0x50, 0x4e, 0x47, 0, 0, 0, 0 }));
            Assert.False(info.IsJpeg);
            Assert.Equal(0u, info.Width);
        }
    }
}
