/*
 * Gets one photo, either from the camera or from the picture library, through the phone's chooser
 * tasks and hands it to a callback as a WriteableBitmap. The constructor picks the task and
 * subscribes to its completion, and Acquire shows it. On completion the photo is decoded and
 * camera shots are turned 90 degrees. The callback then receives the bitmap, or null when the task
 * does not report OK.
 */
using System;
using System.Windows.Media.Imaging;
using Microsoft.Devices;
using Microsoft.Phone.Tasks;
using System.Windows.Resources;

namespace PerfectScan
{
    public class ImageAcquisitionWrapper
    {
        public delegate void AcquisitionCompletedHandler(WriteableBitmap wBitmap);
        public enum ImageSourceEnum { Camera, Library };
        public ImageAcquisitionWrapper(AcquisitionCompletedHandler acqusitionCompleted, ImageSourceEnum imSource)
        {
            _imageSource = imSource;
            _acquisitionCompleted = acqusitionCompleted;
            if (imSource == ImageSourceEnum.Camera)
            {
                _task = new CameraCaptureTask();
            }
            else
            {
                _task = new PhotoChooserTask();
            }
            _task.Completed += new EventHandler<PhotoResult>(OnImageCaptureCompleted);
        }

        /// <summary>
        /// If Show throws InvalidOperationException, no chooser opens and the callback is never
        /// invoked.
        /// </summary>
        public void Acquire()
        {
            try
            {
                _task.Show();
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        private WriteableBitmap PreprocessBitmap(WriteableBitmap wBitmap)
        {
            if (_imageSource == ImageSourceEnum.Camera)
            {
                // Only camera shots are rotated, by 90 degrees; library photos pass through
                // unchanged.
                return ImageRotator.RotateBitmap(wBitmap, 90);
            }
            else
            {
                return wBitmap;
            }
        }

        private void OnImageCaptureCompleted(object sender, PhotoResult e)
        {
            if (e.TaskResult == TaskResult.OK)
            {
                BitmapImage bi = new BitmapImage();
                bi.SetSource(e.ChosenPhoto);
                WriteableBitmap convertedBitmap = new WriteableBitmap(bi);
                // decoded, so the photo's stream is done with
                e.ChosenPhoto.Close();
                convertedBitmap = PreprocessBitmap(convertedBitmap);
                _acquisitionCompleted(convertedBitmap);
            }
            else
            {
                _acquisitionCompleted(null);
            }
        }

        private ChooserBase<PhotoResult> _task;
        private AcquisitionCompletedHandler _acquisitionCompleted;
        private ImageSourceEnum _imageSource;
    }
}
