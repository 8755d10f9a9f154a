/*
 * Holds the settings used when exporting a document: page format, orientation, image scaling
 * factor, JPEG quality and whether to produce PDF. PageFormat and PageOrientation each wrap an
 * enum and convert to it implicitly. Each gives display text and an export code, and each loads
 * and saves itself under a fixed key in a settings dictionary. ExportOptions combines them, checks
 * values as it reads them back, and derives page width and height in millimetres from format and
 * orientation.
 */
using System;
using System.Collections.Generic;

namespace PerfectScan
{
    public enum PageFormatType
    {
        Letter = 0,
        Legal = 1,
        A4 = 2
    };

    public class PageFormat
    {
        private const PageFormatType _defaultFormat = PageFormatType.Letter;

        private PageFormatType _format;

        public PageFormat() { _format = _defaultFormat; }
        public PageFormat(PageFormatType format) { _format = format; }
        /// <summary>
        /// Lets callers switch on a PageFormat or compare it as a PageFormatType, as
        /// GetPageSizeInMillimeters does.
        /// </summary>
        public static implicit operator PageFormatType(PageFormat pageFormat) { return pageFormat._format; }
        /// <summary>
        /// Declared with new, so it hides object.ToString only where the static type is PageFormat.
        /// An unknown value prints as Letter.
        /// </summary>
        new public string ToString()
        {
            switch (_format)
            {
                case PageFormatType.Letter: return "Letter";
                case PageFormatType.Legal: return "Legal";
                case PageFormatType.A4: return "A4";
                default: return "Letter";
            }
        }
        /// <summary>
        /// The same text as ToString, unlike PageOrientation, whose FPDFString is a one-letter
        /// code.
        /// </summary>
        public string FPDFString
        {
            get
            {
                return this.ToString();
            }
        }

        public void LoadFromSettings(IDictionary<string, object> storage)
        {
            object oFormat;
            // Only a value that names a defined member is taken; a missing or undefined stored
            // value keeps the current format.
            if (storage.TryGetValue("pageFormat", out oFormat) && Enum.IsDefined(typeof(PageFormatType), oFormat))
            {
                _format = (PageFormatType)oFormat;
            }
        }

        public void SaveToSettings(IDictionary<string, object> storage)
        {
            storage["pageFormat"] = _format;
        }
    }

    public enum PageOrientationType
    {
        Portrait = 0,
        Landscape = 1
    }

    public class PageOrientation
    {
        private const PageOrientationType _defaultOrientation = PageOrientationType.Portrait;

        private PageOrientationType _orientation;

        public PageOrientation() { _orientation = _defaultOrientation; }
        public PageOrientation(PageOrientationType orientation) { _orientation = orientation; }
        public static implicit operator PageOrientationType(PageOrientation pageOrientation) { return pageOrientation._orientation; }
        new public string ToString()
        {
            switch (_orientation)
            {
                case PageOrientationType.Portrait: return "Portrait";
                case PageOrientationType.Landscape: return "Landscape";
                default: return "Portrait";
            }
        }
        /// <summary>
        /// P for portrait and L for landscape; unknown values fall back to P.
        /// </summary>
        public string FPDFString
        {
            get
            {
                switch (_orientation)
                {
                    case PageOrientationType.Portrait: return "P";
                    case PageOrientationType.Landscape: return "L";
                    default: return "P";
                }
            }
        }

        public void LoadFromSettings(IDictionary<string, object> storage)
        {
            object oOrientation;
            if (storage.TryGetValue("pageOrientation", out oOrientation) && Enum.IsDefined(typeof(PageOrientationType), oOrientation))
            {
                _orientation = (PageOrientationType)oOrientation;
            }
        }

        public void SaveToSettings(IDictionary<string, object> storage)
        {
            storage["pageOrientation"] = _orientation;
        }
    }

    public class ExportOptions
    {
        public ExportOptions()
        {
            SetDefaults();
        }
        public void SetDefaults()
        {
            _format = new PageFormat();
            _orientation = new PageOrientation();
            _imageScalingFactor = 1.0;
            _jpegQuality = 100;
            _isPdf = true;
        }
        /// <summary>
        /// Each entry replaces the current value only when it is present and in range, so missing
        /// or rejected entries keep the constructor defaults or an earlier Load. The numeric
        /// entries must be stored as double and int for the casts to succeed.
        /// </summary>
        public void Load(IDictionary<string, object> storage)
        {
            _format.LoadFromSettings(storage);
            _orientation.LoadFromSettings(storage);
            object obj;
            // The scaling factor must lie in (0, 1]: 0.5 is accepted, while 0 or 1.5 is ignored.
            if (storage.TryGetValue("imageScalingFactor", out obj) && ((double)obj) > 0.0 && ((double)obj) <= 1.0)
            {
                _imageScalingFactor = (double)obj;
            }
            // Quality must be 1 to 100; 0 or 150 leaves the current value.
            if (storage.TryGetValue("jpegQuality", out obj) && ((int)obj) > 0 && ((int)obj) <= 100)
            {
                _jpegQuality = (int)obj;
            }
            if (storage.TryGetValue("pdfRadioButton", out obj))
            {
                _isPdf = (bool)obj;
            }
        }
        /// <summary>
        /// Writes under the same keys that Load reads, so a Save followed by a Load on the same
        /// dictionary restores every field.
        /// </summary>
        public void Save(IDictionary<string, object> storage)
        {
            _format.SaveToSettings(storage);
            _orientation.SaveToSettings(storage);
            storage["imageScalingFactor"] = _imageScalingFactor;
            storage["jpegQuality"] = _jpegQuality;
            storage["pdfRadioButton"] = _isPdf;
        }

        public bool IsPdf { get { return _isPdf; } set { _isPdf = value; } }
        public PageFormat Format { get { return _format; } set { _format = value; } }
        public PageOrientation Orientation { get { return _orientation; } set { _orientation = value; } }
        public double ImageScalingFactor { get { return _imageScalingFactor; } set { _imageScalingFactor = value; } }
        public int JpegQuality { get { return _jpegQuality; } set { _jpegQuality = value; } }
        public double WidthInMillimeters 
        {
            get
            {
                double height;
                double width;
                GetPageSizeInMillimeters(out width, out height);
                return width;
            }
        }
        public double HeightInMillimeters 
        {
            get
            {
                double height;
                double width;
                GetPageSizeInMillimeters(out width, out height);
                return height;
            }
        }

        /// <summary>
        /// Sizes are whole millimetres per format, with Letter as the fallback. Landscape swaps the
        /// pair, so A4 in landscape gives a width of 297 and a height of 210.
        /// </summary>
        private void GetPageSizeInMillimeters(out double width, out double height)
        {
            switch ((PageFormatType)_format)
            {
                case PageFormatType.Letter:
                    width = 216;
                    height = 279;
                    break;
                case PageFormatType.Legal:
                    width = 216;
                    height = 356;
                    break;
                case PageFormatType.A4:
                    width = 210;
                    height = 297;
                    break;
                default:
                    width = 216;
                    height = 279;
                    break;
            }

            // Compares through the implicit conversion to PageOrientationType.
            if (_orientation == PageOrientationType.Landscape)
            {
                double oldWidth = width;
                width = height;
                height = oldWidth;
            }
        }

        private bool _isPdf;
        private PageFormat _format;
        private PageOrientation _orientation;
        private double _imageScalingFactor;
        private int _jpegQuality;
    }
}
