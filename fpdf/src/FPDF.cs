using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace fpdf
{
    /// <summary>
    /// Writes a PDF of pages that each draw JPEG images. The images are embedded as they are
    /// (DCTDecode); nothing is compressed, as php_integration offers no compression.
    /// </summary>
    public class FPDF
    {
        private class PdfImage
        {
            public int index;
            public php_integration.GetImageSizeResult info;
            public byte[] data;
        }

        private class PdfPage
        {
            public double widthPt;
            public double heightPt;
            public StringBuilder content = new StringBuilder();
        }

        private Stream _output;
        private double _k;                  // points per user unit
        private string _defOrientation;
        private string _defFormat;
        private List<PdfPage> _pages = new List<PdfPage>();
        private Dictionary<string, PdfImage> _images = new Dictionary<string, PdfImage>();
        /// <summary>
        /// Entry i holds the byte offset of object i + 1, and the first two entries are reserved
        /// for objects 1 and 2.
        /// </summary>
        private List<long> _offsets = new List<long>();

        public FPDF(Stream output, string orientation, string unit, string format)
        {
            _output = output;
            switch (unit.ToLowerInvariant())
            {
                case "pt": _k = 1; break;
                // 72 / 25.4 is about 2.8346 points per millimetre, so an A4 width of 210 mm comes
                // to 595.28 pt.
                case "mm": _k = 72 / 25.4; break;
                case "cm": _k = 72 / 2.54; break;
                case "in": _k = 72; break;
                default: throw new ArgumentException("Incorrect unit: " + unit);
            }
            _defOrientation = orientation;
            _defFormat = format;
            // The result is discarded, so this call only makes a bad default orientation or format
            // throw here rather than at AddPage.
            GetPageSize(orientation, format);
        }

        /// <summary>
        /// Starts a new page; an empty orientation or format takes the document's default.
        /// </summary>
        public void AddPage(string orientation, string format)
        {
            double[] size = GetPageSize(orientation == "" ? _defOrientation : orientation, format == "" ? _defFormat : format);
            PdfPage page = new PdfPage();
            page.widthPt = size[0];
            page.heightPt = size[1];
            _pages.Add(page);
        }

        /// <summary>
        /// Draws a JPEG on the current page, (x, y) being its top left corner; a zero height follows
        /// from the width and the image's aspect, a zero width from the height. An image already
        /// added under the same name is not read again.
        /// </summary>
        public void Image(string name, Stream data, double x, double y, double w, double h, string type, object link)
        {
            if (_pages.Count == 0)
                throw new InvalidOperationException("No page has been added");
            PdfImage image;
            // Images are cached by name alone, so a later call with the same name ignores its data
            // and type.
            if (!_images.TryGetValue(name, out image))
            {
                if (type == "")
                {
                    int dot = name.LastIndexOf('.');
                    if (dot < 0)
                        throw new ArgumentException("Image file has no extension and no type was specified: " + name);
                    type = name.Substring(dot + 1);
                }
                type = type.ToLowerInvariant();
                if (type != "jpg" && type != "jpeg")
                    throw new ArgumentException("Unsupported image type: " + type);

                image = new PdfImage();
                // data must be seekable, because it is rewound both before it is sized and before
                // it is read.
                data.Seek(0, SeekOrigin.Begin);
                if (!php_integration.getimagesize(data, out image.info) || image.info.width == 0 || image.info.height == 0)
                    throw new ArgumentException("Not a JPEG file: " + name);
                image.data = new byte[data.Length];
                data.Seek(0, SeekOrigin.Begin);
                int read = 0;
                while (read < image.data.Length)
                    read += data.Read(image.data, read, image.data.Length - read);
                // The index is 1-based in insertion order. It names the image /I1, /I2 and so on,
                // and fixes its place in Output.
                image.index = _images.Count + 1;
                _images[name] = image;
            }

            // With both sides zero, one pixel becomes one point. For example, a 600 px wide image
            // in mm units gives 600 / 2.8346, about 211.7 mm.
            if (w == 0 && h == 0)
            {
                w = image.info.width / _k;
                h = image.info.height / _k;
            }
            else if (w == 0)
                w = h * image.info.width / image.info.height;
            else if (h == 0)
                h = w * image.info.height / image.info.width;

            PdfPage page = _pages[_pages.Count - 1];
            // PDF space starts at the bottom left, so the top-left y is flipped. On a 792 pt page,
            // y = 0 and h = 100 pt put the image's bottom at 692.
            page.content.Append("q " + Num(w * _k) + " 0 0 " + Num(h * _k) + " " + Num(x * _k) + " " + Num(page.heightPt - (y + h) * _k) + " cm /I" + image.index + " Do Q\n");
        }

        /// <summary>
        /// Finishes the document and returns the output stream, rewound to its start.
        /// </summary>
        public Stream Output(string name, string dest)
        {
            // The xref offsets are absolute stream positions, so the output must start empty at
            // position 0.
            Write("%PDF-1.3\n");
            // Objects 1 and 2 are the page tree and the resources, written after the pages.
            _offsets.Add(0);
            _offsets.Add(0);

            StringBuilder kids = new StringBuilder();
            foreach (PdfPage page in _pages)
            {
                // Each page object is followed by its content stream's.
                int pageObject = NewObject();
                // Object numbers run page 3, contents 4, page 5, contents 6, and so on. The
                // /Contents reference to pageObject + 1 relies on the content object coming next.
                kids.Append(pageObject + " 0 R ");
                Write("<</Type /Page /Parent 1 0 R /MediaBox [0 0 " + Num(page.widthPt) + " " + Num(page.heightPt) + "] /Resources 2 0 R /Contents " + (pageObject + 1) + " 0 R>>\nendobj\n");
                byte[] content = Encoding.UTF8.GetBytes(page.content.ToString());
                NewObject();
                // Length counts bytes, which is why the UTF-8 bytes are measured rather than the
                // characters.
                Write("<</Length " + content.Length + ">>\nstream\n");
                _output.Write(content, 0, content.Length);
                Write("\nendstream\nendobj\n");
            }

            StringBuilder xObjects = new StringBuilder();
            List<PdfImage> images = new List<PdfImage>(_images.Values);
            // Sorting by index keeps the image objects in insertion order, which Dictionary
            // enumeration does not promise.
            images.Sort(delegate(PdfImage a, PdfImage b) { return a.index.CompareTo(b.index); });
            foreach (PdfImage image in images)
            {
                // One component maps to gray and four to CMYK, and every other count is treated as
                // RGB.
                string colorSpace = image.info.components == 1 ? "DeviceGray" : (image.info.components == 4 ? "DeviceCMYK" : "DeviceRGB");
                xObjects.Append("/I" + image.index + " " + NewObject() + " 0 R ");
                Write("<</Type /XObject /Subtype /Image /Width " + image.info.width + " /Height " + image.info.height
                    + " /ColorSpace /" + colorSpace + (image.info.components == 4 ? " /Decode [1 0 1 0 1 0 1 0]" : "")
                    + " /BitsPerComponent " + image.info.bits + " /Filter /DCTDecode /Length " + image.data.Length + ">>\nstream\n");
                _output.Write(image.data, 0, image.data.Length);
                Write("\nendstream\nendobj\n");
            }

            // Objects 2 and 1 come last because they list the image and page references gathered
            // above.
            _offsets[1] = _output.Position;
            Write("2 0 obj\n<</ProcSet [/PDF /ImageB /ImageC /ImageI] /XObject <<" + xObjects + ">>>>\nendobj\n");
            _offsets[0] = _output.Position;
            Write("1 0 obj\n<</Type /Pages /Kids [" + kids + "] /Count " + _pages.Count + ">>\nendobj\n");
            int catalog = NewObject();
            Write("<</Type /Catalog /Pages 1 0 R>>\nendobj\n");

            long xref = _output.Position;
            // The count includes the free object 0. For example, one page and one image give six
            // offsets and "0 7".
            Write("xref\n0 " + (_offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in _offsets)
                Write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            Write("trailer\n<</Size " + (_offsets.Count + 1) + " /Root " + catalog + " 0 R>>\nstartxref\n" + xref + "\n%%EOF\n");

            _output.Seek(0, SeekOrigin.Begin);
            return _output;
        }

        /// <summary>
        /// Page size in points for an orientation ("P", "L") and a format ("Letter", "Legal",
        /// "A4"), both matched without regard to case.
        /// </summary>
        private double[] GetPageSize(string orientation, string format)
        {
            double[] size;
            switch (format.ToLowerInvariant())
            {
                case "letter": size = new double[] { 612, 792 }; break;
                case "legal": size = new double[] { 612, 1008 }; break;
                case "a4": size = new double[] { 595.28, 841.89 }; break;
                default: throw new ArgumentException("Unknown page format: " + format);
            }
            switch (orientation.ToLowerInvariant())
            {
                case "p": return size;
                case "l": return new double[] { size[1], size[0] };
                default: throw new ArgumentException("Incorrect orientation: " + orientation);
            }
        }

        /// <summary>
        /// This writes only the "N 0 obj" header, and the caller writes the body and the "endobj".
        /// </summary>
        private int NewObject()
        {
            _offsets.Add(_output.Position);
            Write(_offsets.Count + " 0 obj\n");
            return _offsets.Count;
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _output.Write(bytes, 0, bytes.Length);
        }

        private static string Num(double value)
        {
            // The invariant culture keeps the decimal point a '.', with at most two decimals, so
            // 595.276 becomes "595.28" and 612 becomes "612".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
