/*
 * Abstract base for image tools holding a toolbar and canvas; derived classes must override
 * DeliverUpdatedBitmap and GetState, whose base versions throw, and hand finished bitmaps to
 * ImageProcessed subscribers through RaiseProcessedEvent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PerfectScan
{
    public abstract class ImageProcessor
    {
        public delegate void ImageProcessedHandler(WriteableBitmap bitmap);
        public event ImageProcessedHandler ImageProcessed;

        protected ToolBar toolBar;
        protected Canvas parentCanvas;

        public virtual void DeliverUpdatedBitmap()
        {
            throw new NotImplementedException("Should be overriden in derived class");
        }

        /// <summary>
        /// Clears the toolbar and removes every canvas child, so derived classes must assign
        /// toolBar and parentCanvas before this runs.
        /// </summary>
        public virtual void Deattach()
        {
            toolBar.ClearAll();
            parentCanvas.Children.Clear();                      
        }

        public virtual object GetState()
        {
            throw new NotImplementedException("Should be overriden in derived class");
        }

        protected void RaiseProcessedEvent(WriteableBitmap bitmap)
        {
            ImageProcessed(bitmap);
        }
    }
}
