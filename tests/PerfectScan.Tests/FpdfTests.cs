/*
 * Writes PDFs from the test JPEGs with fpdf.FPDF into a MemoryStream and checks the raw output as
 * text. The checks cover page count and size, where and how large each image is drawn, each
 * image's dictionary, and that every cross-reference offset lands on its own object. Print decodes
 * the bytes as Latin-1, one character per byte, so a string index equals a byte offset, which the
 * xref check depends on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PerfectScan.Tests
{
    public class FpdfTests
    {
        // Writes one page per image as Utils.PrintPdfFromJpegs does: width given, height 0.
        static string Print(string orientation, string format, double width, params string[] images)
        {
            // With "mm" as the unit, positions and widths are given in millimetres and come out in
            // points.
            var pdf = new fpdf.FPDF(new MemoryStream(), orientation, "mm", format);
            int i = 1;
            foreach (string image in images)
            {
                pdf.AddPage("", "");
                // Height 0 leaves the height to the image's aspect; each page's image gets its own
                // name, doc1.jpg, doc2.jpg and so on.
                pdf.Image("doc" + (i++) + ".jpg", TestData.Open(image), 0, 0, width, 0, "", null);
            }
            // The stream comes back already rewound, which the next line asserts before the whole
            // length is read.
            Stream output = pdf.Output("", "I");
            Assert.Equal(0, output.Position);
            var bytes = new byte[output.Length];
            output.Read(bytes, 0, bytes.Length);
            return Encoding.Latin1.GetString(bytes);
        }

        static double[] Numbers(string text)
        {
            return Array.ConvertAll(text.Split(' ', StringSplitOptions.RemoveEmptyEntries), s => double.Parse(s, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void WritesAPageForEachJpegDrawnAtTheRequestedWidthAndItsAspect()
        {
            string pdf = Print("P", "A4", 100, "colour.jpg", "grey.jpg");

            Assert.StartsWith("%PDF-1.", pdf);
            Assert.Matches(@"/Type /Pages /Kids \[\d+ 0 R \d+ 0 R \] /Count 2", pdf);
            var boxes = Regex.Matches(pdf, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
            Assert.Equal(2, boxes.Count);
            foreach (Match box in boxes)
            {
                // A4 is 210 by 297 mm, which is 595.28 by 841.89 points.
                Assert.Equal(595.28, double.Parse(box.Groups[1].Value, CultureInfo.InvariantCulture));
                Assert.Equal(841.89, double.Parse(box.Groups[2].Value, CultureInfo.InvariantCulture));
            }

            // 100 mm wide; 64x48 gives 75 mm high, 40x60 gives 150 mm, each at the page's top.
            var draws = Regex.Matches(pdf, @"q ([\d. ]+) cm /(I\d) Do Q");
            Assert.Equal(2, draws.Count);
            // Points per millimetre, about 2.835. Each draw is "w 0 0 h x y cm", so indices 0, 3,
            // 4 and 5 hold width, height, x and y. PDF's y runs up from the bottom, so an image at
            // the top has y = 841.89 − height, e.g. 841.89 − 75 × 2.835 ≈ 629.29.
            double mm = 72 / 25.4;
            double[] first = Numbers(draws[0].Groups[1].Value), second = Numbers(draws[1].Groups[1].Value);
            Assert.Equal(new[] { 100 * mm, 75 * mm, 0, 841.89 - 75 * mm }, new[] { first[0], first[3], first[4], first[5] }, new Tolerance());
            Assert.Equal(new[] { 100 * mm, 150 * mm, 0, 841.89 - 150 * mm }, new[] { second[0], second[3], second[4], second[5] }, new Tolerance());
            // Each drawn image refers to a resource of its own.
            Assert.NotEqual(draws[0].Groups[2].Value, draws[1].Groups[2].Value);
            // Three components give DeviceRGB and one gives DeviceGray; DCTDecode marks the stream
            // as JPEG data.
            Assert.Contains("/Width 64 /Height 48 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", pdf);
            Assert.Contains("/Width 40 /Height 60 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /DCTDecode", pdf);

            // Every cross-reference entry points at its own object.
            int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
            Assert.StartsWith("xref\n0 ", pdf.Substring(xref));
            // Only in-use entries of generation 0 match; object 0's free entry does not, so match
            // i belongs to object i + 1.
            var entries = Regex.Matches(pdf.Substring(xref), @"(\d{10}) 00000 n ");
            Assert.True(entries.Count >= 7);
            for (int i = 0; i < entries.Count; i++)
                Assert.StartsWith((i + 1) + " 0 obj\n", pdf.Substring(int.Parse(entries[i].Groups[1].Value)));
        }

        [Fact]
        public void LetterLandscapeGivesPagesOfThatSize()
        {
            string pdf = Print("l", "letter", 50, "colour.jpg");
            // Letter is 612 by 792 points; the lower-case "l" gives landscape, so the sides swap.
            Assert.Contains("/MediaBox [0 0 792 612]", pdf);
        }

        [Fact]
        public void AStreamThatIsNotAJpegIsRefused()
        {
            var pdf = new fpdf.FPDF(new MemoryStream(), "P", "mm", "A4");
            pdf.AddPage("", "");
            var e = Assert.Throws<ArgumentException>(() => pdf.Image("doc1.jpg", new MemoryStream(Encoding.UTF8.GetBytes("not a picture")), 0, 0, 100, 0, "", null));
            // The error message names the image that was refused.
            Assert.Contains("doc1.jpg", e.Message);
        }

        class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            /// <summary>
            /// Values within a hundredth of a point count as equal.
            /// </summary>
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 0.01; }
            /// <summary>
            /// Every value hashes alike, so comparison always falls to Equals; distinct hashes
            /// could split values that the tolerance counts as equal.
            /// </summary>
            public int GetHashCode(double d) { return 0; }
        }
    }
}
