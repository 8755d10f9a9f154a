/*
 * Holds one scanned page: an in-memory JPEG with its pixel size and a thumbnail, each backed by a
 * file in the application's isolated storage. Load with two paths reads both files from storage.
 * Load with a bitmap, and UpdateImage, encode the bitmap at quality 100, build a thumbnail that
 * fits within 456x624, and write both files through Save. RemovePage deletes the two files but
 * leaves the object's in-memory data untouched. The paths must be set by one of the Load overloads
 * before UpdateImage or RemovePage is used.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;

namespace PerfectScan
{
    public class ScannedPage
    {
        public ScannedPage()
        {
        }

        public long Load(string pageFilePath, string thumbnailFilePath)
        {
            // Store paths. 
            _pageFilePath = pageFilePath;
            _thumbnailFilePath = thumbnailFilePath;

            // Load memory jpeg from file
            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream stream = new IsolatedStorageFileStream(pageFilePath, FileMode.Open, isf);
            // JpegEncoder.Load closes this stream when it closes its reader.
            JpegEncoder.Load(stream, out memoryJpeg, ref jpegWidth, ref jpegHeight);

            // Load thumbnail from file
            IsolatedStorageFileStream thumbStream = new IsolatedStorageFileStream(_thumbnailFilePath, FileMode.Open, isf);
            
            thumbNail = new BitmapImage();
            thumbNail.SetSource(thumbStream);
            thumbStream.Close();

            // The returned value is always 0.
            return 0;
        }


        public void Load(string pageFilePath, string thumbnailFilePath, WriteableBitmap writableBitmap)
        {
            // Store paths. 
            _pageFilePath = pageFilePath;
            _thumbnailFilePath = thumbnailFilePath;

            UpdateImage(writableBitmap);
        }

        public static void RemovePage(ScannedPage page)
        {
            // Remove files
            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();
            
            // Only the stored files are removed; the page's JPEG stream and thumbnail stay in
            // memory.
            isf.DeleteFile(page._pageFilePath);
            isf.DeleteFile(page._thumbnailFilePath);
        }

        public void UpdateImage(WriteableBitmap wBitmap)
        {
            memoryJpeg = new MemoryStream();
            // Encodes the full-size bitmap with orientation 0 at quality 100.
            wBitmap.SaveJpeg(memoryJpeg, wBitmap.PixelWidth, wBitmap.PixelHeight, 0, 100);

            WriteableBitmap wbThumb = RecreateThumbnail(wBitmap);

            Save(wBitmap, wbThumb);
        }

        private void Save(WriteableBitmap wBitmap, WriteableBitmap wbThumb)
        {
            // Save jpeg stream to file storage
            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();
            // FileMode.Create truncates an existing file, so an update overwrites the previous
            // page.
            IsolatedStorageFileStream stream = new IsolatedStorageFileStream(_pageFilePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite, isf);
            jpegWidth = wBitmap.PixelWidth;
            jpegHeight = wBitmap.PixelHeight;
            JpegEncoder.Save(memoryJpeg, jpegWidth, jpegHeight, stream);
            stream.Close();

            // Save thumbnail to local storage
            IsolatedStorageFileStream streamThumb = new IsolatedStorageFileStream(_thumbnailFilePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite, isf);
            wbThumb.SaveJpeg(streamThumb, wbThumb.PixelWidth, wbThumb.PixelHeight, 0, 100);
            streamThumb.Close();

            // The thumbnail is reopened from the file just written, so thumbNail holds the decoded
            // stored JPEG.
            IsolatedStorageFileStream streamThumb2 = new IsolatedStorageFileStream(_thumbnailFilePath, System.IO.FileMode.Open, isf);

            thumbNail = new BitmapImage();
            thumbNail.SetSource(streamThumb2);
            streamThumb2.Close();
        }

        private WriteableBitmap RecreateThumbnail(WriteableBitmap wBitmap)
        {
            Image image = new Image();
            image.Source = wBitmap;
            ScaleTransform scaleTransform = new ScaleTransform();

            // Compute scaling factor
            double yScale = (double)(624) / wBitmap.PixelHeight;
            double xScale = (double)(456) / wBitmap.PixelWidth;

            double scaleMin = xScale;
            if (yScale < xScale)
                scaleMin = yScale;

            scaleTransform.ScaleX = scaleMin;
            scaleTransform.ScaleY = scaleMin;

            WriteableBitmap wbThumb = new WriteableBitmap((int)(wBitmap.PixelWidth * scaleMin), (int)(wBitmap.PixelHeight * scaleMin));
            wbThumb.Render(image, scaleTransform);
            // Invalidate makes the rendered pixels visible in the bitmap.
            wbThumb.Invalidate();

            return wbThumb;
        }

        public BitmapImage GetThumbnail()
        {
            return thumbNail;
        }

        public MemoryStream GetMemoryJpeg()
        {
            return memoryJpeg;
        }

        public int GetJpegWidth()
        {
            return jpegWidth;
        }

        public int GetJpegHeight()
        {
            return jpegHeight;
        }

        public string GetFilePath()
        {
            return _pageFilePath;
        }

        String _pageFilePath;
        String _thumbnailFilePath;
        /// <summary>
        /// Each load or update replaces these objects instead of changing them, and the getters
        /// return the same instances the page holds.
        /// </summary>
        BitmapImage thumbNail;
        MemoryStream memoryJpeg;
        int jpegWidth;
        int jpegHeight;
    }
}
