/*
 * Pairs a displayable signature Image with its storage file name, and reads and writes bitmaps in
 * a simple raw format used for saved signatures. The format is two 32-bit ints, width then height,
 * followed by width × height 32-bit pixel values in the order of the Pixels array, with no other
 * header or compression.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;

using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;

namespace PerfectScan
{
    public class Signature
    {
        public Signature(Image image, string fileName)
        {
            _image = image;
            _fileName = fileName;
        }

        public string SignatureFileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        public Image SignatureImage
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
            }
        }

        private Image _image;
        private string _fileName;
    }

    public class BmpEncoder
    {
        /// <summary>
        /// A 3×2 bitmap takes 8 + 6 × 4 = 32 bytes. Closing the writer also closes the passed
        /// stream.
        /// </summary>
        public static void Save(WriteableBitmap bitmapToSave, FileStream fileStream)
        {
            BinaryWriter bw = new BinaryWriter(fileStream);
            {
                bw.Write(bitmapToSave.PixelWidth);
                bw.Write(bitmapToSave.PixelHeight);
                for (int i = 0; i < (bitmapToSave.PixelWidth * bitmapToSave.PixelHeight); ++i)
                {
                    bw.Write(bitmapToSave.Pixels[i]);
                }
            }
            bw.Close();
        }

        /// <summary>
        /// Sizes the bitmap from the stored width and height and reads exactly that many pixels; a
        /// file that ends early makes ReadInt32 throw an EndOfStreamException, which
        /// GetAllSignatures catches.
        /// </summary>
        public static WriteableBitmap Load(FileStream fileStream)
        {
            BinaryReader br = new BinaryReader(fileStream);
            int width = br.ReadInt32();
            int height = br.ReadInt32();

            WriteableBitmap retVal = new WriteableBitmap(width, height);
            for (int i = 0; i < (width*height); ++i)
            {
                retVal.Pixels[i] = br.ReadInt32(); 
            }

            br.Close();
            return retVal;
        }

    }


}
