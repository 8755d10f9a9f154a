/*
 * Stores a JPEG in a small container: width, height and byte count as 32-bit integers written by
 * BinaryWriter, followed by the JPEG bytes. Load reads the same fields back in the same order.
 * Both methods close the file stream they are given when they close their writer or reader.
 */
using System.IO;



namespace PerfectScan
{
    public class JpegEncoder 
    {
        public static void Save(MemoryStream jpegStream, int width, int height, FileStream fileStream)
        {
            BinaryWriter writer = new BinaryWriter(fileStream);
            writer.Write(width);
            writer.Write(height);
            writer.Write((int)jpegStream.Length);
            // GetBuffer can be longer than the data, so only the first Length bytes are written.
            writer.Write(jpegStream.GetBuffer(), 0, (int)jpegStream.Length);
            writer.Close();
        }

        public static void Load(FileStream fileStream, out MemoryStream jpegStream, ref int width, ref int height)
        {
            BinaryReader reader = new BinaryReader(fileStream);
            width = reader.ReadInt32();
            height = reader.ReadInt32();
            int jpegSize = reader.ReadInt32();
            // ReadBytes reads on until it has the recorded length of JPEG bytes or the file ends.
            byte[] buffer = reader.ReadBytes(jpegSize);
            jpegStream = new MemoryStream(buffer);
            reader.Close();
        }
    }

}
