/*
 * Keeps one scanned document as a list of page objects plus a DocumentInfo record, with the page
 * files held in a per-document directory in isolated storage. Load rebuilds the list from the page
 * files found on disk. AddPage, RemovePage and UpdatePage change the list and then refresh the
 * stored size and, when the first page is involved, a square thumbnail of that page; adding and
 * removing also adjust the page count. Size is recomputed from the lengths of the page files each
 * time, so it reflects storage rather than the in-memory list. SaveToMediaLibrary copies each
 * page's in-memory JPEG into the picture library.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Xna.Framework.Media;
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace PerfectScan
{
    public class ScannedDocument
    {
        private List<ScannedPage> _pages;
        private DocumentInfo _documentInfo;

        public ScannedDocument(string dirName)
        {
            // The directory structure is ensured before anything uses the directory name; the page
            // list stays empty until Load or AddPage fills it.
            FS.EnsureDocumentStructure(dirName);
            _pages = new List<ScannedPage>();
            _documentInfo = new DocumentInfo(dirName);            
        }

        public void Load()
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
            string[] pageFileNames = FS.GetDocumentPageFileNames(_documentInfo.DirName);
            ScannedPage newSP;
            // Pages are added in the order the file-name list is returned, and that becomes the
            // page order for GetPage and for the thumbnail.
            foreach (string pageFileName in pageFileNames)
            {
                newSP = new ScannedPage();
                newSP.Load(FS.GetDocumentPagePath(_documentInfo.DirName, pageFileName),
                           FS.GetDocumentPageThumbnailPath(_documentInfo.DirName, pageFileName));
                _pages.Add(newSP);
            }

            _documentInfo.Load();
        }        

        public void AddPage(WriteableBitmap writableBitmap)
        {
            ScannedPage newPage = new ScannedPage();
            // The index comes from the existing file names, not from the page count: with pages 0,
            // 1 and 2, removing page 1 still gives 3, while removing page 2 gives 2 again.
            int newPageIndex = GetNewPageIndex();

            newPage.Load(FS.GetDocumentPagePath(_documentInfo.DirName, newPageIndex),
                         FS.GetDocumentPageThumbnailPath(_documentInfo.DirName, newPageIndex),
                         writableBitmap);

            _pages.Add(newPage);
            // A document with no pages has no thumbnail, so the first page added supplies it.
            if (_documentInfo.PageCount == 0) // add thumbnail
            {
                UpdateDocumentThumbnail(writableBitmap);
            }
            _documentInfo.PageCount = _documentInfo.PageCount + 1;
            // Size is summed from the page files in storage rather than tracked in memory.
            _documentInfo.Size = GetDocumentSize();
        }

        public void RemovePage(int pageIndex)
        {
            ScannedPage.RemovePage(_pages[pageIndex]);
            _pages.RemoveAt(pageIndex);
            // Only removing the first page changes which image the document thumbnail shows;
            // removing the last remaining page deletes the thumbnail file instead.
            if (pageIndex == 0)
            {
                if (_pages.Count == 0)
                {
                    IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                    isoStore.DeleteFile(FS.GetDocumentThumbnailPath(_documentInfo.DirName));
                }
                else
                {                  
                    BitmapImage bmpImage = new BitmapImage();
                    // The shared in-memory JPEG may have been read before, so it is rewound first.
                    _pages[0].GetMemoryJpeg().Seek(0, System.IO.SeekOrigin.Begin);
                    bmpImage.SetSource(_pages[0].GetMemoryJpeg());
                    WriteableBitmap writableBitmap = new WriteableBitmap(bmpImage);
                    UpdateDocumentThumbnail(writableBitmap);                                        
                }
            }

            _documentInfo.PageCount--;
            _documentInfo.Size = GetDocumentSize();
        }

        public void SaveToMediaLibrary()
        {
            try
            {
                MediaLibrary mediaLibrary = new MediaLibrary();
                
                for (int i = 0; i < _pages.Count; i++)
                {
                    _pages[i].GetMemoryJpeg().Seek(0, System.IO.SeekOrigin.Begin);
                    // Names are the document name plus a 1-based page number, so a document named
                    // Receipt saves Receipt1.jpg, Receipt2.jpg and so on; each stream is rewound
                    // first because it may already have been read.
                    mediaLibrary.SavePicture(Name + (i + 1).ToString() + ".jpg", _pages[i].GetMemoryJpeg());
                }
            }
            catch (Exception exc)
            {
                // Any failure ends the loop and shows one message; pictures saved before it stay
                // in the library.
                MessageBox.Show("Error occured while saving document to My Pictures", "Error", MessageBoxButton.OK);
            }
            
        }

        public void UpdatePage(int index, WriteableBitmap writableBitmap)
        {
            ScannedPage sp = GetPage(index);
            sp.UpdateImage(writableBitmap);
                                    
            _documentInfo.Size = GetDocumentSize();
            if (index == 0) // update thumbnail
            {
                UpdateDocumentThumbnail(writableBitmap);
            }

        }

        private long GetDocumentSize()
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
            string[] pageFileNames = FS.GetDocumentPageFileNames(_documentInfo.DirName);
            
            long size = 0;
            foreach(string pageFileName in pageFileNames)
            {
                // Only page files are counted; page thumbnails and the document thumbnail are left
                // out. this.DirName is the same value as _documentInfo.DirName.
                IsolatedStorageFileStream pageStream = new IsolatedStorageFileStream(FS.GetDocumentPagePath(this.DirName, pageFileName), FileMode.Open, isoStore);
                size += pageStream.Length;
                pageStream.Close();
            }

            isoStore = null;
            return size;
        }

        private int GetNewPageIndex()
        {
            int maxIndex = -1;
            for(int i = 0; i < _pages.Count; i++)
            {
                string filePath = _pages[i].GetFilePath();
                string pageName = Path.GetFileNameWithoutExtension(filePath);
                int pageInt = _pages.Count;
                // TryParse sets pageInt to 0 when the name is not a number, so such a page counts
                // as index 0. With pages named 0, 3 and 5, the result is 6; with no pages, it is
                // 0.
                bool result = Int32.TryParse(pageName, out pageInt);
                if (pageInt > maxIndex)
                    maxIndex = pageInt;

            }
            maxIndex++;
            return maxIndex;
        }

        // Helpers

        public static string GetRandomName()
        {
            DateTime curTime = DateTime.Now;
            // The parts are appended without zero padding, so the length of the result varies with
            // the time.
            return curTime.Year.ToString() + curTime.Month.ToString() + curTime.Day.ToString() +
                   curTime.Hour.ToString() + curTime.Minute.ToString() + curTime.Second.ToString();
        }

        private void UpdateDocumentThumbnail(WriteableBitmap writableBitmap)
        {
            // The crop is the top-left square whose side is the shorter edge, so a 1200×1600 page
            // gives a 1200×1200 square, scaled down to a square of the DocThumbnailWidth size. The
            // resource must be stored as a double, because the cast from object unboxes.
            double minLength = Math.Min(writableBitmap.PixelWidth, writableBitmap.PixelHeight);
            double thumbnailWidth = (double)Application.Current.Resources["DocThumbnailWidth"];
            WriteableBitmap bmpThumbnail = GetBitmapRectangle(writableBitmap, new Rect(0, 0, minLength, minLength),
                                                                              (int)thumbnailWidth, (int)thumbnailWidth);
            MemoryStream msThumbnail = new MemoryStream();
            // Quality 100 is the highest JPEG quality that SaveJpeg accepts.
            bmpThumbnail.SaveJpeg(msThumbnail, bmpThumbnail.PixelWidth, bmpThumbnail.PixelHeight, 0, 100);

            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream isoStreamThumbnail = new IsolatedStorageFileStream(FS.GetDocumentThumbnailPath(_documentInfo.DirName),
                                                                                         FileMode.Create, FileAccess.Write, FileShare.ReadWrite, isoStore);
            // GetBuffer can be longer than the data written, so only Length bytes are copied;
            // FileMode.Create replaces any earlier thumbnail.
            isoStreamThumbnail.Write(msThumbnail.GetBuffer(), 0, (int)msThumbnail.Length);
            isoStreamThumbnail.Close();
        }

        private WriteableBitmap GetBitmapRectangle(WriteableBitmap srcBitmap,
                                           Rect srcRectangle, int dstWidth, int dstHeight)
        {
            Image image = new Image();
            image.Source = srcBitmap;

            ScaleTransform scale = new ScaleTransform();
            scale.ScaleX = dstWidth / srcRectangle.Width;
            scale.ScaleY = dstHeight / srcRectangle.Height;

            TranslateTransform translate = new TranslateTransform();
            translate.X = -srcRectangle.X;
            translate.Y = -srcRectangle.Y;

            TransformGroup group = new TransformGroup();
            // The translate is added first so the crop's corner moves to the origin before
            // scaling; in the other order, the offset would be scaled too.
            group.Children.Add(translate);
            group.Children.Add(scale);

            // Anything the transformed image places outside dstWidth × dstHeight falls outside the
            // bitmap and is cut off, which completes the crop; Invalidate makes the rendered
            // pixels show in the bitmap.
            WriteableBitmap dstBitmap = new WriteableBitmap(dstWidth, dstHeight);
            if (dstBitmap != null)
            {
                dstBitmap.Render(image, group);
                dstBitmap.Invalidate();
                return dstBitmap;
            }
            else return null;
        }
                
        public string DirName
        {
            get { return _documentInfo.DirName; }
        }

        public string Name
        {
            get { return _documentInfo.Name; }
            set { _documentInfo.Name = value; }
        }

        /// <summary>
        /// Reads the stored count, which AddPage and RemovePage adjust, rather than _pages.Count.
        /// </summary>
        public int PageCount
        {
            get { return _documentInfo.PageCount; }
        }
        
        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside the loaded pages, so Load or
        /// AddPage must have filled the list first.
        /// </summary>
        public ScannedPage GetPage(int i)
        {
            return _pages[i];
        }

        public bool IsNamed
        {
            get { return _documentInfo.IsNamed(); }
        }
               
        public DateTime CreationDateTime
        {
            get { return _documentInfo.CreationDateTime; }
        }

        public long Size
        {
            get { return _documentInfo.Size; }
        }
    }
}
