/*
 * Keeps one scanned document open and switches it between idle, page viewing and page editing on a
 * host canvas. In viewing mode a ContentFlipper holds a sliding window of up to five page images
 * around currentPageIndex. The window is refilled as the user flips, and each move is reported
 * through ViewPageChanged. In editing mode one ImageProcessor at a time works on the current page;
 * its output arrives through OnImageProcessed into processedBitmap, which SaveTemporary writes to
 * a temp JPEG and SaveFinal writes back into the page. GetTransientState and Create round-trip the
 * page index, folder and temp file name so an edit in progress can be rebuilt.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;


namespace PerfectScan
{
    public class DocumentManager
    {
        // This class handles document viewing and editing operations
        public enum MANAGE_MODE
        {
            IDLE, VIEWING, EDITING
        };
        public enum EDIT_OPERATION
        {
            CORRECT_PERSPECTIVE,
            CROP,
            ROTATE,
            ENHANCE,
            ADD_TEXT,
            ADD_SIGNATURE
        };

        /// <summary>
        /// Pages are reported 1-based: currPage is currentPageIndex + 1 and numOfPages is the
        /// document's page count.
        /// </summary>
        public delegate void ViewPageChangedHandler(int currPage, int numOfPages);
        public event ViewPageChangedHandler ViewPageChanged;

        /// <summary>
        /// Upper bound on slides the flipper keeps: the current page plus up to two pages on each
        /// side.
        /// </summary>
        private const int maxFlipperSize = 5;

        ScannedDocument scannedDoc;
        /// <summary>
        /// -1 means no page is chosen yet; SetViewingMode turns it into 0, and AddPage moves it to
        /// the newly added last page.
        /// </summary>
        int currentPageIndex;
        Canvas parentCanvas;
        ContentFlipper flipper;
        ImageProcessor imageProcessor;

        /// <summary>
        /// Latest edited image: null until an editor reports a result or the temp file is loaded.
        /// origBitmap is rebuilt from the page JPEG on every SetEditingOperation, so SaveFinal can
        /// tell by reference whether anything replaced it.
        /// </summary>
        WriteableBitmap processedBitmap;
        WriteableBitmap origBitmap;
        /// <summary>
        /// Name of the temp JPEG holding unsaved edits. The empty string means there is none, and a
        /// name is chosen on the first SaveTemporary that has a bitmap to write.
        /// </summary>
        string tempImageFile;

        MANAGE_MODE managmentMode;
        EDIT_OPERATION editOperation;
        
        /// <summary>
        /// Starts a fresh document under a random name; FS.EnsureTempDirectory runs so the later
        /// temp-image reads and writes have a folder.
        /// </summary>
        public DocumentManager()
        {
            // Init new document
            scannedDoc = new ScannedDocument(ScannedDocument.GetRandomName());
            currentPageIndex = -1;
            managmentMode = MANAGE_MODE.IDLE;
            editOperation = EDIT_OPERATION.CORRECT_PERSPECTIVE;
            processedBitmap = null;
            origBitmap = null;
            tempImageFile = ""; // Empty temp file indicates no temp edit data
            FS.EnsureTempDirectory();
        }

        /// <summary>
        /// Opens and loads an existing document. editOperation is left at its default, the first
        /// enum value CORRECT_PERSPECTIVE, the same value the other constructor sets.
        /// </summary>
        public DocumentManager(string docName)
        {
            // Open document with given name
            scannedDoc = new ScannedDocument(docName);
            scannedDoc.Load();
            currentPageIndex = -1;
            managmentMode = MANAGE_MODE.IDLE;
            processedBitmap = null;
            origBitmap = null;
            tempImageFile = ""; // Empty temp file indicates no temp edit data
            FS.EnsureTempDirectory();
        }

        /// <summary>
        /// Rebuilds a manager from saved transient state. The temp image is read only when a name
        /// was saved, so processedBitmap comes back holding the edit that SaveTemporary last wrote;
        /// no editor is recreated here.
        /// </summary>
        public static DocumentManager Create(DocumentManagerState docState)
        {
            DocumentManager doc = new DocumentManager(docState.documentDirName);
            doc.currentPageIndex = docState.currentIndex;
            doc.tempImageFile = docState.editiedImageFileName;
            if (doc.tempImageFile != "")
            {
                doc.LoadTempImageFile();
            }
            return doc;
        }

        /// <summary>
        /// Sums the byte lengths of every page's in-memory JPEG, so each read fetches all pages
        /// again; an empty document gives 0.
        /// </summary>
        public long DocumentSize
        {
            get
            {
                long size = 0;
                for (int pageIndex = 0; pageIndex < GetPageCount(); ++pageIndex)
                    size += GetPageMemoryStream(pageIndex).Length;                
                return size;
            }
        }

        /// <summary>
        /// Decodes the temp JPEG into processedBitmap; the 0×0 WriteableBitmap is only a shell
        /// whose size comes from SetSource.
        /// </summary>
        private void LoadTempImageFile()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream readStream = new IsolatedStorageFileStream(FS.GetTempImagePath(tempImageFile), FileMode.Open, store);
            
            processedBitmap = new WriteableBitmap(0, 0);
            processedBitmap.SetSource(readStream);

            readStream.Close();
        }

        /// <summary>
        /// Static callback for the capture step. A null bitmap, meaning nothing was captured, is
        /// ignored; otherwise the page is appended to the application's current DocumentManager and
        /// becomes the current page.
        /// </summary>
        public static void AcquisitionFinished(WriteableBitmap wBitmap)
        {
            if (wBitmap != null)
            {
                App app = Application.Current as App;                
                app.DocumentManager.AddPage(wBitmap);
            }            
        }

        /// <summary>
        /// Snapshot for restoring through Create. It records the temp file name but not the bitmap,
        /// so unsaved edits survive only if SaveTemporary ran first.
        /// </summary>
        public DocumentManagerState GetTransientState()
        {
            DocumentManagerState s = new DocumentManagerState();
            s.currentIndex = currentPageIndex;
            s.documentDirName = scannedDoc.DirName;
            s.editiedImageFileName = tempImageFile;
            return s;
        }

        /// <summary>
        /// Records the active operation and, when an editor is attached, the editor's own state,
        /// which can be passed back as operParams to SetEditingOperation.
        /// </summary>
        public DocumentManagerEditingState GetTransientEditingState()
        {
            DocumentManagerEditingState s = new DocumentManagerEditingState();
            s.eop = editOperation;
            if (imageProcessor != null)
                s.operationParams = imageProcessor.GetState();
            else
                s.operationParams = null;
            return s;
        }

        /// <summary>
        /// Forgets unsaved edits in memory only; the temp file on storage stays in place but is no
        /// longer referenced.
        /// </summary>
        public void DiscardTemporary()
        {
            processedBitmap = null;            
            tempImageFile = "";
        }

        /// <summary>
        /// Asks the editor to deliver its current result first, so it arrives in processedBitmap
        /// through OnImageProcessed before being written. Nothing is written while no edit exists.
        /// The JPEG is stored at full size and quality 100 and overwrites any earlier temp file
        /// under the same name.
        /// </summary>
        public void SaveTemporary()
        {
            if (imageProcessor != null)
                imageProcessor.DeliverUpdatedBitmap();

            if (processedBitmap != null)
            {
                if (tempImageFile == "")
                    tempImageFile = ScannedDocument.GetRandomName();

                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream store_stream = new IsolatedStorageFileStream(FS.GetTempImagePath(tempImageFile), FileMode.Create, FileAccess.Write, FileShare.ReadWrite, store);
                processedBitmap.SaveJpeg(store_stream, processedBitmap.PixelWidth, processedBitmap.PixelHeight, 0, 100);
                store_stream.Close();
            }
        }

        /// <summary>
        /// Commits the edit. The editor delivers its result and is detached, then the page is
        /// replaced only if processedBitmap is a different object from origBitmap. Opening an
        /// editor without changes therefore leaves the page untouched. Temp state is cleared
        /// afterwards either way.
        /// </summary>
        public void SaveFinal()
        {
            if (imageProcessor != null)
            {
                imageProcessor.DeliverUpdatedBitmap();
                imageProcessor.Deattach();
                imageProcessor = null;
            }

            if (processedBitmap != null && processedBitmap != origBitmap)
                scannedDoc.UpdatePage(currentPageIndex, processedBitmap);
            
            processedBitmap = null;
            tempImageFile = "";
        }

        public bool IsDocumentNamed()
        {
            return scannedDoc.IsNamed;
        }

        public void RenameDoc(string name)
        {
            scannedDoc.Name = name;
        }

        public string GetDirName()
        {
            return scannedDoc.DirName;
        }

        public string GetDocName()
        {
            return scannedDoc.Name;
        }        

        /// <summary>
        /// Each call asks the page for its JPEG stream; GetPageImages and DocumentSize call it once
        /// per page.
        /// </summary>
        public MemoryStream GetPageMemoryStream(int i)
        {
            return scannedDoc.GetPage(i).GetMemoryJpeg();
        }

        public Stream[] GetPageImages()
        {
            Stream[] pages = new Stream[GetPageCount()];
            for (int i = 0; i < GetPageCount(); ++i)
                pages[i] = GetPageMemoryStream(i);
            return pages;
        }

        public int GetPageWidth(int i)
        {
            return scannedDoc.GetPage(i).GetJpegWidth();
        }

        public int GetPageHeight(int i)
        {
            return scannedDoc.GetPage(i).GetJpegHeight();
        }

        public int GetPageCount()
        {
            return scannedDoc.PageCount;
        }

        /// <summary>
        /// Editing and viewing store the canvas before switching, because the editor and the
        /// flipper are sized from its Width and Height. Idle mode clears the canvas.
        /// </summary>
        public void SetMode(MANAGE_MODE mm, Canvas parentCanv, ToolBar toolBar)
        {
            switch (mm)
            {
                case MANAGE_MODE.IDLE:
                    SetIdleMode();                    
                    break;
                case MANAGE_MODE.EDITING:
                    parentCanvas = parentCanv;
                    SetEditingMode(toolBar);                    
                    break;
                case MANAGE_MODE.VIEWING:
                    parentCanvas = parentCanv;
                    SetViewingMode();                    
                    break;                    
            }
        }

        /// <summary>
        /// The new page always goes to the end and becomes current, so a following SetViewingMode
        /// starts on it.
        /// </summary>
        public void AddPage(WriteableBitmap wBitmap)
        {
            scannedDoc.AddPage(wBitmap);
            currentPageIndex = scannedDoc.PageCount - 1;
        }

        /// <summary>
        /// Removes the current page and steps back one; removing page 0 leaves the index at -1,
        /// which SetViewingMode turns back into 0. parentCanvas must be set, as in viewing mode,
        /// because it is used without a check. The flipper is rebuilt from scratch since its slides
        /// no longer match the pages; with no pages left the canvas stays empty.
        /// </summary>
        public void RemoveCurrentPage()
        {
            if (scannedDoc.PageCount > 0)
            {
                scannedDoc.RemovePage(currentPageIndex);
                currentPageIndex--;

                // Hide flipper and stop showing current page
                parentCanvas.Children.Remove(flipper);
                flipper = null;

                // If there are pages to show, show view previous or first
                if (scannedDoc.PageCount > 0)
                {
                    SetViewingMode();
                }
            }
        }

        /// <summary>
        /// Tears down whatever the previous mode put on the canvas: the editor and its bitmaps when
        /// editing, the flipper when viewing. tempImageFile is not touched, so a saved temp edit
        /// can still be reloaded by the next SetEditingOperation.
        /// </summary>
        private void SetIdleMode()
        {
            if (managmentMode == MANAGE_MODE.EDITING)
            {
                // Deattach editor
                if (imageProcessor != null)
                {
                    imageProcessor.Deattach();
                    processedBitmap = null;
                    origBitmap = null;
                    imageProcessor = null;
                }
            }
            else if (managmentMode == MANAGE_MODE.VIEWING)
            {
                // Hide flipper
                if (flipper != null)
                {
                    parentCanvas.Children.Remove(flipper);
                    flipper = null;
                }
            }
            parentCanvas = null;
            managmentMode = MANAGE_MODE.IDLE;
        }

        /// <summary>
        /// Editing always opens with perspective correction and no saved params.
        /// </summary>
        private void SetEditingMode(ToolBar toolBar)
        {
            // Init perspective correction
            SetEditingOperation(EDIT_OPERATION.CORRECT_PERSPECTIVE, toolBar, null);

            managmentMode = MANAGE_MODE.EDITING;
        }

        /// <summary>
        /// Needs parentCanvas set. Adds a freshly built flipper, then reports the position through
        /// ViewPageChanged.
        /// </summary>
        private void SetViewingMode()
        {            
            if (currentPageIndex == -1)
                currentPageIndex = 0;  // Set first page            
            
            InitFlipper();
            parentCanvas.Children.Add(flipper);

            // Notify viewer change
            ViewPageChanged(currentPageIndex + 1, scannedDoc.PageCount);

            managmentMode = MANAGE_MODE.VIEWING;
        }

        /// <summary>
        /// Builds the flipper around the current page and fills a window of up to five pages, two
        /// on each side when possible; near an edge the window shifts inward. Example with 10
        /// pages: current page 0 gives from -2 and to 2, and since 0 is nearer the start, to
        /// becomes 4, so pages 0–4 load. Current page 8 gives from 6 and to 10, which is nearer the
        /// end, so from drops by 1 to 5 and pages 5–9 load. With fewer than five pages the loops
        /// stop at the document bounds.
        /// </summary>
        private void InitFlipper()
        {
            ScannedPage page = scannedDoc.GetPage(currentPageIndex);
            FlippableImage fImage = new FlippableImage(page.GetThumbnail(), page.GetMemoryJpeg(), (int)parentCanvas.Width, (int)parentCanvas.Height);

            flipper = new ContentFlipper((int)parentCanvas.Width, (int)parentCanvas.Height, fImage);

            flipper.FlippedTo += new ContentFlipper.FlippedToHandler(OnFlippedTo);

            int from = currentPageIndex - 2;
            int to = currentPageIndex + 2;
            if (currentPageIndex < scannedDoc.PageCount - 1 - currentPageIndex)
            {
                if (from < 0)
                    to -= from;
            }
            else
            {
                if (to > scannedDoc.PageCount - 1)
                    from -= to - scannedDoc.PageCount + 1;
            }

            // Earlier pages are added to HEAD one by one going backwards, so they end up in page
            // order before the current one.
            for (int i = currentPageIndex - 1; i >= from && i >= 0; --i)
            {
                page = scannedDoc.GetPage(i);
                fImage = new FlippableImage(page.GetThumbnail(), page.GetMemoryJpeg(), (int)parentCanvas.Width, (int)parentCanvas.Height);
                flipper.AddSlide(fImage, ContentFlipper.CONTENT_POSITION.HEAD);
            }
                        
            for (int i = currentPageIndex + 1; i <= to && i < scannedDoc.PageCount; ++i)
            {
                page = scannedDoc.GetPage(i);
                fImage = new FlippableImage(page.GetThumbnail(), page.GetMemoryJpeg(), (int)parentCanvas.Width, (int)parentCanvas.Height);                
                flipper.AddSlide(fImage, ContentFlipper.CONTENT_POSITION.TAIL);
            }
        }

        /// <summary>
        /// Keeps the window in step after a flip. Example with 10 pages and slides 0–4: flipping
        /// forward to 1 or 2 adds nothing. Reaching 3 adds page 5 at the tail, the count becomes 6,
        /// and page 0 drops from the head, leaving 1–5. Flipping back to 2 adds page 0 at the head
        /// and drops page 5. Near either end no page is added, so the window stays put.
        /// </summary>
        private void OnFlippedTo(ContentFlipper.FLIP_DIRECTION direction)
        {
            if (direction == ContentFlipper.FLIP_DIRECTION.FORWARD)
            {
                currentPageIndex++;
                if (currentPageIndex > 2 && currentPageIndex + 2 <= scannedDoc.PageCount - 1)
                {
                    ScannedPage page = scannedDoc.GetPage(currentPageIndex + 2);
                    FlippableImage fImage = new FlippableImage(page.GetThumbnail(), page.GetMemoryJpeg(), (int)parentCanvas.Width, (int)parentCanvas.Height);
                    flipper.AddSlide(fImage, ContentFlipper.CONTENT_POSITION.TAIL);
                }
                if (flipper.GetSlidesCount() > DocumentManager.maxFlipperSize)
                {
                    flipper.RemoveSlide(ContentFlipper.CONTENT_POSITION.HEAD);                    
                }
            }
            else
            {
                currentPageIndex--;
                if (currentPageIndex - 2 >= 0 && scannedDoc.PageCount - 1 - currentPageIndex > 2)
                {
                    ScannedPage page = scannedDoc.GetPage(currentPageIndex - 2);
                    FlippableImage fImage = new FlippableImage(page.GetThumbnail(), page.GetMemoryJpeg(), (int)parentCanvas.Width, (int)parentCanvas.Height);
                    flipper.AddSlide(fImage, ContentFlipper.CONTENT_POSITION.HEAD);
                }
                if (flipper.GetSlidesCount() > DocumentManager.maxFlipperSize)
                {
                    flipper.RemoveSlide(ContentFlipper.CONTENT_POSITION.TAIL);                    
                }
            }

            // Notify viewer change
            ViewPageChanged(currentPageIndex + 1, scannedDoc.PageCount);
        }

        /// <summary>
        /// Switches editors. The old editor delivers its result first, so processedBitmap holds it
        /// before the editor detaches. origBitmap is decoded again from the stored page. The new
        /// editor works on processedBitmap if there is one, loading it from the temp file when only
        /// the name is known; otherwise it works on the original, so edits build on each other
        /// across operations. operParams lets a restored editor resume.
        /// </summary>
        public void SetEditingOperation(EDIT_OPERATION eOp, ToolBar toolBar, object operParams)
        {
            // Deattach previous editor
            if (imageProcessor != null)
            {
                imageProcessor.DeliverUpdatedBitmap();
                imageProcessor.Deattach();
            }

            // Make sure we have a bitmap to work on
            ScannedPage page = scannedDoc.GetPage(currentPageIndex);
            
            BitmapImage origBitmapImage = new BitmapImage();
            
            origBitmapImage.SetSource(page.GetMemoryJpeg());
            origBitmap = new WriteableBitmap(origBitmapImage);

            if (processedBitmap == null && tempImageFile != "")
                LoadTempImageFile();
            
            WriteableBitmap image = processedBitmap;
            if (image == null)
                image = origBitmap;            
            
            // Attach editor relevant to current operation
            this.imageProcessor = GetProcessorForOperation(eOp, parentCanvas, image, (int)parentCanvas.Width, (int)parentCanvas.Height, toolBar, operParams);
            this.imageProcessor.ImageProcessed += new ImageProcessor.ImageProcessedHandler(OnImageProcessed);

            this.editOperation = eOp;
        }

        public EDIT_OPERATION GetEditOperation()
        {
            return editOperation;
        }

        /// <summary>
        /// Maps each operation to its editor on the same canvas and bitmap. ADD_TEXT is always
        /// built with null params, and ROTATE takes none. A value outside the enum leaves the
        /// result null.
        /// </summary>
        private static ImageProcessor GetProcessorForOperation(EDIT_OPERATION eOp, Canvas parent, WriteableBitmap image, int parentWidth, int parentHeight, ToolBar toolBar, object operParams)
        {
            ImageProcessor processor = null;
            switch (eOp)
            {
                case EDIT_OPERATION.CORRECT_PERSPECTIVE:
                    processor = new PerspectiveCorrector(PerspectiveCorrector.Mode.MANUAL, parent, image, parentWidth, parentHeight, toolBar, operParams, false);
                    break;
                case EDIT_OPERATION.ROTATE:
                    processor = new ImageRotator(parent, image, parentWidth, parentHeight, toolBar);
                    break;
                case EDIT_OPERATION.CROP:
                    processor = new ImageCropper(parent, image, parentWidth, parentHeight, toolBar, operParams);
                    break;
                case EDIT_OPERATION.ENHANCE:
                    processor = new ImageEnhancer(parent, image, parentWidth, parentHeight, toolBar, operParams);
                    break;
                case EDIT_OPERATION.ADD_TEXT:
                    processor = new ImageTexter(parent, image, parentWidth, parentHeight, toolBar, null);
                    break;
                case EDIT_OPERATION.ADD_SIGNATURE:
                    processor = new ImageSigner(parent, image, parentWidth, parentHeight, toolBar, operParams);
                    break;
            }

            return processor;
        }

        /// <summary>
        /// Handler for ImageProcessed: keeps the newest result, which SaveTemporary, SaveFinal and
        /// the next SetEditingOperation read.
        /// </summary>
        private void OnImageProcessed(WriteableBitmap bitmap)
        {
            processedBitmap = bitmap;
        }

        public void SaveToMediaLibrary()
        {
            scannedDoc.SaveToMediaLibrary();
        }
    }
}
