/*
 * Edits a captured signature image with a crop or rotate editor on a host canvas and stores the
 * results. The editor's output comes back through OnImageProcessed into _processedBitmap.
 * SaveTemporary writes the current image, edited or original, to a temp JPEG whose name
 * GetTransientState hands out, and the state-based constructor reads it back to resume. SaveFinal
 * shrinks the image to at most 100 pixels high, clears its background and writes it in
 * BmpEncoder's raw format under the signatures folder, where GetAllSignatures and DeleteSignature
 * find it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.Generic;

using System.IO.IsolatedStorage;

namespace PerfectScan
{
    public class SignatureManager
    {
        public enum OperationEnum
        {
            Crop,
            Rotate,
        }

        /// <summary>
        /// Starts a new session on a captured bitmap, with Crop as the recorded operation and a
        /// fresh temp file name; no editor is attached until SetEditingOperation is called.
        /// </summary>
        public SignatureManager(WriteableBitmap originalBitmap, Canvas hostCanvas, ToolBar toolBar)
        {
            FS.EnsureSignaturesDirectory();
            _originalBitmap = originalBitmap;
            _toolBar = toolBar;
            _hostCanvas = hostCanvas;
            _operation = OperationEnum.Crop;
            _tempImageFile = ScannedDocument.GetRandomName();
        }

        /// <summary>
        /// Resumes from saved state: the temp JPEG written by SaveTemporary becomes the original
        /// bitmap, so any earlier edits are already baked in. The toolbar and canvas must be
        /// assigned before SetEditingOperation, which clears the toolbar and sizes the editor from
        /// the canvas.
        /// </summary>
        public SignatureManager(SignatureManagerState state, Canvas hostCanvas, ToolBar toolBar)
        {
            FS.EnsureSignaturesDirectory();
    	    _tempImageFile = state._fileName;
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            {
                IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(FS.GetTempImagePath(_tempImageFile), FileMode.Open, store);
                _originalBitmap = new WriteableBitmap(0, 0);
                _originalBitmap.SetSource(fileStream);
                fileStream.Close();
            }
            _toolBar = toolBar;
            _hostCanvas = hostCanvas;
            this.SetEditingOperation(state._operation, state._operationParams);
        }

        /// <summary>
        /// Clears the toolbar for the new editor and lets the old one deliver its result and
        /// detach. It then gives the new editor the edited bitmap if there is one, else the
        /// original, so crop and rotate build on each other.
        /// </summary>
        public void SetEditingOperation(SignatureManager.OperationEnum operation, Object operParams)
        {
            _toolBar.ClearAll();

            if (_imageProcessor != null)
            {
                _imageProcessor.DeliverUpdatedBitmap();
                _imageProcessor.Deattach();
            }

    	    WriteableBitmap bitmap = _processedBitmap;
    	    if(bitmap == null)
    	    {
    		    bitmap = _originalBitmap;
    	    }

            _imageProcessor = GetProcessorForOperation(operation, bitmap, operParams);
            _imageProcessor.ImageProcessed += new ImageProcessor.ImageProcessedHandler(OnImageProcessed);
            _operation = operation;   
        }

        public OperationEnum Operation 
        {
            get
            {
                return _operation;
            }
        }

        /// <summary>
        /// Unlike DocumentManager, falls back to the original bitmap, so the temp file exists even
        /// before any edit and the state constructor can always reopen it; only a null original
        /// skips the write.
        /// </summary>
        public void SaveTemporary()
        {
            if (_imageProcessor != null)
            {
                _imageProcessor.DeliverUpdatedBitmap();
            }
            WriteableBitmap bitmap = _processedBitmap;
            if (bitmap == null)
            {
                bitmap = _originalBitmap;
            }
            if (bitmap != null)
            {
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(FS.GetTempImagePath(_tempImageFile), FileMode.Create, System.IO.FileAccess.Write, 
                    System.IO.FileShare.ReadWrite, store);
                bitmap.SaveJpeg(fileStream, bitmap.PixelWidth, bitmap.PixelHeight, /*orientation*/0, /*quality*/100);
                fileStream.Close();
            }
        }

        /// <summary>
        /// Writes a new signature file on every call under a fresh random name with a .bmp
        /// extension, and leaves the temp JPEG as it is. Only _processedBitmap is reset afterwards,
        /// so the editor stays attached.
        /// </summary>
        public void SaveFinal()
        {
            if (_imageProcessor != null)
            {
                _imageProcessor.DeliverUpdatedBitmap();
            }
    	    WriteableBitmap bitmap = _processedBitmap;
    	    if(bitmap == null)
    	    {
    		    bitmap = _originalBitmap;
    	    }
            bitmap = RescaleBitmap(bitmap);
            bitmap = ImageEnhancer.ClearBackground(bitmap);

            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            string signatureName = ScannedDocument.GetRandomName() + ".bmp";
            IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(FS.GetSignatureFilePath(signatureName), FileMode.Create, System.IO.FileAccess.Write, 
                System.IO.FileShare.ReadWrite, store);
            BmpEncoder.Save(bitmap, fileStream);
            fileStream.Close();

            _processedBitmap = null;
        }

        /// <summary>
        /// Bitmaps taller than 100 pixels are scaled proportionally to exactly 100 pixels high by
        /// rendering them through a ScaleTransform. Example: 400×250 gives a scale of 0.4 and a
        /// 160×100 bitmap. Sizes are truncated by the int cast; a bitmap 100 pixels high or less
        /// comes back as the same object.
        /// </summary>
        private WriteableBitmap RescaleBitmap(WriteableBitmap bitmap)
        {
            WriteableBitmap finalBitmap = bitmap;
            if (bitmap.PixelHeight > 100)
            {
                Image image = new Image();
                image.Source = bitmap;
                ScaleTransform transform = new ScaleTransform();
                double scale = 100.0 / ((double)bitmap.PixelHeight);
                transform.ScaleX = scale;
                transform.ScaleY = scale;


                finalBitmap = new WriteableBitmap((int)(bitmap.PixelWidth * scale), (int)(bitmap.PixelHeight * scale));
                finalBitmap.Render(image, transform);
                finalBitmap.Invalidate();

            }
            return finalBitmap;
        }

        /// <summary>
        /// Captures what the state constructor needs: the temp file name, the operation and the
        /// editor's own state. Pair it with SaveTemporary so the file holds the current image.
        /// </summary>
        public SignatureManagerState GetTransientState()
        {
            SignatureManagerState state = new SignatureManagerState();
            state._fileName = _tempImageFile;
            state._operation = _operation;
            state._operationParams = (_imageProcessor != null) ? _imageProcessor.GetState() : null;
            return state;
        }

        /// <summary>
        /// Replaces only the original; a _processedBitmap from an earlier edit still takes
        /// precedence in the save and edit paths.
        /// </summary>
        public void SetSignature(WriteableBitmap wBitmap)
        {
            _originalBitmap = wBitmap;
        }

        public bool HasSignature
        {
            get
            {
                return (_originalBitmap != null);
            }
        }

        /// <summary>
        /// Only Crop and Rotate have editors; any other value yields null.
        /// </summary>
        private ImageProcessor GetProcessorForOperation(OperationEnum operation, WriteableBitmap image, Object operationParams)
        {
            ImageProcessor result = null;
            switch (operation)
            {
                case OperationEnum.Crop:
                {
                    result = new ImageCropper(_hostCanvas, image, (int)_hostCanvas.Width, (int)_hostCanvas.Height, _toolBar, operationParams);
                }
                break;

                case OperationEnum.Rotate:
                {
                    result = new ImageRotator(_hostCanvas, image, (int)_hostCanvas.Width, (int)_hostCanvas.Height, _toolBar);
                }
                break;

                default:
                {
                    result = null;
                }
                break;
            }
            return result;
        }

        /// <summary>
        /// Loads every stored signature into an Image. A file that fails to open or decode is
        /// skipped after its stream is closed, so the list may be shorter than the list of file
        /// names.
        /// </summary>
        public static List<Signature> GetAllSignatures()
        {
            List<Signature> signatures = new List<Signature>();

            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            string[] fileNames = FS.GetSignatureFileNames();

            for (int index = 0; index < fileNames.Length; index++)
            {
                IsolatedStorageFileStream fileStream = null;
                try
                {
                    string fileName = fileNames[index];
                    fileStream = new IsolatedStorageFileStream(FS.GetSignatureFilePath(fileName), FileMode.Open, store);

                    WriteableBitmap wBitmap = BmpEncoder.Load(fileStream);
                    Image image = new Image();
                    image.Source = wBitmap;

                    fileStream.Close();

                    Signature sig = new Signature(image, fileName);
                    signatures.Add(sig);
                }
                catch (System.Exception)
                {
                    //There may be a case when user touch a signature
                    //while it is not completely saved. Nothing to do with it
                    //but to close the file.
                    if (fileStream != null)
                        fileStream.Close();
                }
            }

            return signatures;
        }

        /// <summary>
        /// Deletes the file named by the signature's stored file name.
        /// </summary>
        public static void DeleteSignature(Signature signature)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            store.DeleteFile(FS.GetSignatureFilePath(signature.SignatureFileName));
        }

        /// <summary>
        /// Keeps the editor's newest result for the save methods and the next SetEditingOperation.
        /// </summary>
        private  void OnImageProcessed(WriteableBitmap bitmap)
        {
            _processedBitmap = bitmap;
        }

        private Canvas _hostCanvas;
        private WriteableBitmap _processedBitmap;
        private WriteableBitmap _originalBitmap;
        private string _tempImageFile;
        private ImageProcessor _imageProcessor;
        private SignatureManager.OperationEnum _operation;
        private ToolBar _toolBar;
    }
}
