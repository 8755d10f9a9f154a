/*
 * Static helpers answering simple queries; the image query wraps the stream in jpeginfo and copies
 * the JPEG width, height, component count and precision into a small result struct, while the
 * other members return a parse test or fixed values.
 */
using System;
using System.IO;
namespace fpdf {
    class php_integration {

        public static bool is_string(String var) {
            double x;
            // True whenever the text parses as a double under the current culture; the parsed
            // value is discarded.
            return Double.TryParse(var, out x);

        }

        public static Stream gzcompress(Stream data) {
            return null;
        }

        public static bool method_exists(object o, String method) {
            return false;
        }

        public static bool function_exists(String functionName) {
            return false;
        }

        public struct GetImageSizeResult
        {
            public uint width;
            public uint height;
            public byte components;
            public byte bits;
        }


        
        public static bool getimagesize(Stream image, out GetImageSizeResult result) {
            var jpeg = new jpeginfo.jpeginfo(image);
            if (jpeg.IsJpeg) {
                result.width = jpeg.Width;
                result.height = jpeg.Height;
                result.components = jpeg.Components;
                result.bits = jpeg.Precision;
                return true;
            }
            // An out struct must be fully assigned on every path, so a non-JPEG stream yields
            // all-zero fields with a false return.
            result.width = 0;
            result.height = 0;

            result.components = 0;
            result.bits = 0;
            return false;
        }


    }
}
