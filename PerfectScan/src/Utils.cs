/*
 * Static helpers for exporting scanned pages and for handling names and statuses. JPEG streams can
 * be recompressed at a chosen scale and quality, then placed one per page into a PDF sized by the
 * export options. A separate lookup snaps a scale and a quality to the nearest presets and returns
 * the matching entry of a fixed table. The remaining helpers turn an HTTP status into "code text"
 * and check or repair file names character by character, using one shared rule.
 */
using Microsoft.Phone;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Net;

namespace PerfectScan
{
    public class Utils
    {
        /// <summary>
        /// Indexed as [quality index, scaling index]: rows follow quality_table and columns follow
        /// scaling_table, so all three tables must keep matching lengths and order.
        /// </summary>
        private static double[,] size_table = new double[,]
            {
                { 1.0 , 0.6188642925890279, 0.30798845043310874},
                { 0.24254090471607315 , 0.15255052935514918, 0.081809432146294518},
                { 0.15928777670837344, 0.10153994225216555, 0.05582290664100096}
            };

        private static double[] scaling_table = new double[] { 1.0f, 0.75f, 0.5f };
        private static int[] quality_table = new int[] { 100, 85, 70 };

        /// <summary>
        /// Rewinds the input, decodes it as JPEG and re-encodes it into a new MemoryStream at
        /// scaled dimensions, truncated by the int casts: 1000x750 at 0.75 becomes 750x562. The
        /// output is left positioned after the written data, so callers must seek before reading
        /// it, as PrintPdfFromJpegs does.
        /// </summary>
        public static void RecompressImage(Stream inputStream, double scale, int quality, out Stream outputStream)
        {
            inputStream.Seek(0, SeekOrigin.Begin);
            WriteableBitmap wBitmap = PictureDecoder.DecodeJpeg(inputStream);
            outputStream = new MemoryStream();

            int newWidth = (int)(wBitmap.PixelWidth * scale);
            int newHeight = (int)(wBitmap.PixelHeight * scale);
            wBitmap.SaveJpeg(outputStream, newWidth, newHeight, 0, quality);
        }

        public static Stream PrintPdfFromJpegs(string documentName, Stream[] jpegImages, ExportOptions printingOptions)
        {
            Stream outputPdfStream = new MemoryStream();
            fpdf.FPDF pdf = new fpdf.FPDF(outputPdfStream, printingOptions.Orientation.FPDFString, "mm", printingOptions.Format.FPDFString);
            int i = 1;

            foreach (Stream jpegImage in jpegImages)
            {
                jpegImage.Seek(0, SeekOrigin.Begin);
                // The original stream is embedded unchanged unless scaling differs from 1 or
                // quality differs from 100. In either of those cases, image is replaced by a
                // recompressed copy.
                Stream image = jpegImage;
                //recompress
                if ((printingOptions.ImageScalingFactor != 1d) || (printingOptions.JpegQuality != 100))
                {
                    RecompressImage(jpegImage, printingOptions.ImageScalingFactor, printingOptions.JpegQuality, out image);
                }

                image.Seek(0, SeekOrigin.Begin);
                jpeginfo.jpeginfo jInfo = new jpeginfo.jpeginfo(image);
                double width = jInfo.Width;
                double height = jInfo.Height;
                double aspect = width / height;
                //height is FIXED. Image needs to be rescaled to match the requested height.
                double newWidth = aspect * printingOptions.HeightInMillimeters;
                //test if everything fits onto the page. If not - fit width instead
                if (newWidth > printingOptions.WidthInMillimeters)
                {
                    // Worked case: 1200x1600 pixels give an aspect of 0.75, so a 297 mm height
                    // yields a width of 222.75, which is clamped here to a 210 mm page width.
                    newWidth = printingOptions.WidthInMillimeters;
                }

                pdf.AddPage("", "");
                // Height is passed as 0, which FPDF's Image computes from the width to keep
                // proportions. Image names are documentName plus a counter starting at 1, so
                // documentName "doc" gives doc1.jpg, doc2.jpg and so on, one per page.
                pdf.Image(documentName + (i++) + ".jpg", image, 0, 0, newWidth, 0, "", null);
            }

            // With an empty array, no page is added before Output is called.
            return pdf.Output("", "I");
        }

        /// <summary>
        /// Returns the index of the preset nearest to scaling. The strict comparison keeps the
        /// earlier index on ties: 0.625 is 0.125 from both 0.75 and 0.5 and yields 1. NaN makes
        /// every comparison false, so the -1 sentinel remains and 0 is returned.
        /// </summary>
        private static int GetScalingIndex(double scaling)
        {
            double minimal_difference = double.MaxValue;
            int minimal_difference_index = -1;
            for (int i = 0; i < scaling_table.Length; ++i)
            {
                double tmp = Math.Abs(scaling_table[i] - scaling);
                if (tmp < minimal_difference)
                {
                    minimal_difference_index = i;
                    minimal_difference = tmp;
                }
            }
            if (minimal_difference_index != -1)
            {
                return minimal_difference_index;
            }

            return 0; //should never happen
        }

        /// <summary>
        /// The same nearest-preset search over quality_table: 90 is 10 from 100, 5 from 85 and 20
        /// from 70, so index 1 is returned.
        /// </summary>
        private static int GetQualityIndex(int quality)
        {
            int minimal_difference = Int32.MaxValue;
            int minimal_difference_index = -1;
            for (int i = 0; i < quality_table.Length; ++i)
            {
                int tmp = Math.Abs(quality_table[i] - quality);
                if (tmp < minimal_difference)
                {
                    minimal_difference_index = i;
                    minimal_difference = tmp;
                }
            }
            if (minimal_difference_index != -1)
            {
                return minimal_difference_index;
            }

            return 0; //should never happen
        }

        /// <summary>
        /// Both indices come from the nearest-preset searches, so any input snaps to a table cell.
        /// Scaling 0.7 with quality 80 selects [1, 1], and 1.0 with 100 selects [0, 0], which holds
        /// 1.0.
        /// </summary>
        public static double DocumentSizeScaling(double scaling, int quality)
        {
            int scaling_index = GetScalingIndex(scaling);
            int quality_index = GetQualityIndex(quality);

            if ((scaling_index >= 0) && (scaling_index < scaling_table.Length))
            {
                if ((quality_index >= 0) && (quality_index < quality_table.Length))
                {
                    return size_table[quality_index, scaling_index];
                }
            }

            return 1d; //should never happen
        }

        /// <summary>
        /// Keyed by numeric status code; codes absent here, such as 299, are reported as Unknown by
        /// HttpStatusCode2String.
        /// </summary>
        private static Dictionary<int, string> httpError2String = new Dictionary<int, string>() {
        { 100, "Continue" },
        {101,"Switching Protocols"},
        {102,"Processing (WebDAV) (RFC 2518)"},
        {103,"Checkpoint"},
        {122,"Request-URI too long"},
        {200,"OK"},
        {201,"Created"},
        {202,"Accepted"},
        {203,"Non-Authoritative Information (since HTTP/1.1)"},
        {204,"No Content"},
        {205,"Reset Content"},
        {206,"Partial Content"},
        {207,"Multi-Status (WebDAV) (RFC 4918)"},
        {226,"IM Used (RFC 3229)"},
        {300,"Multiple Choices"},
        {301,"Moved Permanently"},
        {302,"Found"},
        {303,"See Other (since HTTP/1.1)"},
        {304,"Not Modified"},
        {305,"Use Proxy (since HTTP/1.1)"},
        {306,"Switch Proxy"},
        {307,"Temporary Redirect (since HTTP/1.1)"},
        {308,"Resume Incomplete"},
        {400,"Bad Request"},
        {401,"Unauthorized"},
        {402,"Payment Required"},
        {403,"Forbidden"},
        {404,"Not Found"},
        {405,"Method Not Allowed"},
        {406,"Not Acceptable"},
        {407,"Proxy Authentication Required[2]"},
        {409,"Conflict"},
        {410,"Gone"},
        {411,"Length Required"},
        {412,"Precondition Failed"},
        {413,"Request Entity Too Large"},
        {414,"Request-URI Too Long"},
        {415,"Unsupported Media Type"},
        {416,"Requested Range Not Satisfiable"},
        {417,"Expectation Failed"},
        {418,"I'm a teapot"},
        {422,"Unprocessable Entity (WebDAV) (RFC 4918)"},
        {423,"Locked (WebDAV) (RFC 4918)"},
        {424,"Failed Dependency (WebDAV) (RFC 4918)"},
        {425,"Unordered Collection (RFC 3648)"},
        {426,"Upgrade Required (RFC 2817)"},
        {444,"No Response"},
        {449,"Retry With"},
        {450,"Blocked by Windows Parental Controls"},
        {499,"Client Closed Request"},
        {500,"Internal Server Error"},
        {501,"Not Implemented"},
        {502,"Bad Gateway"},
        {503,"Service Unavailable"},
        {504,"Gateway Timeout"},
        {505,"HTTP Version Not Supported"},
        {506,"Variant Also Negotiates (RFC 2295)"},
        {507,"Insufficient Storage (WebDAV) (RFC 4918)[7]"},
        {509,"Bandwidth Limit Exceeded (Apache bw/limited extension)"},
        {510,"Not Extended (RFC 2774)"}
        };

        public static string HttpStatusCode2String(HttpStatusCode httpStatusCode)
        {
            int numericValue = (int)httpStatusCode;
            string stringValue = httpError2String.ContainsKey(numericValue) ? httpError2String[numericValue] : "Unknown";
            // Produces text such as "404 Not Found" or "299 Unknown".
            return String.Concat(numericValue, " ", stringValue);
        }

        /// <summary>
        /// Rejects each listed character at any position. A dot is rejected only as the first
        /// character, so ".txt" fails while "a.txt" passes. All other characters, including spaces,
        /// are accepted.
        /// </summary>
        public static bool IsCharacterValidForFileName(char charater, bool isFirstCharacterInFileName)
        {
            switch (charater)
            {
                case '\"':
                case '#':
                case '%':
                case '&':
                case '\'':
                case '*':
                case '/':
                case ':':
                case ';':
                case '<':
                case '>':
                case '?':
                case '\\':
                case '|':
                    return false;
                case '.':
                    return !isFirstCharacterInFileName;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Replaces each rejected character with a hyphen under the same first-position rule, so
        /// ".a#b" becomes "-a-b". An empty name returns an empty string, and a null name throws
        /// when Length is read.
        /// </summary>
        public static string TransliterateInvalidFileNameCharacters(string fileName)
        {
            string transliteratedFileName = "";
            for (int i = 0; i < fileName.Length; ++i)
            {
                transliteratedFileName += IsCharacterValidForFileName(fileName[i], i == 0) ? fileName[i] : '-';
            }

            return transliteratedFileName;
        }

        /// <summary>
        /// Returns true as soon as a rejected character is found, so "a:b" stops at index 1.
        /// Returns false for a valid name or an empty one.
        /// </summary>
        public static bool CheckFileNameForInvaldCharacters(string fileName)
        {
            for (int i = 0; i < fileName.Length; ++i)
            {
                if (!IsCharacterValidForFileName(fileName[i], i == 0))
                {
                    return true; //we found the error :)
                }
            }

            return false; //we haven't found the error :(
        }
    }
}
