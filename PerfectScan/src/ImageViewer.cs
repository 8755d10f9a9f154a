using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PerfectScan
{
         /// <summary>
         /// Shows one interactive FlippableImage on a parent canvas until Deattach is called.
         /// </summary>
         public class ImageViewer
      {
               /// <summary>
        /// Constructs image viewer element inside given parent.
        /// </summary>
        /// <param name="parentCan">Parent canvas.</param>
        /// <param name="bit">Image to be shown.</param>
        /// <param name="width">Width of image.</param>
        /// <param name="height">Height of image.</param>
        public ImageViewer(Canvas parentCan, WriteableBitmap bit, int width, int height)
        {
            // attach image to canvas
            _parentCanvas = parentCan;
            // The image is added to the canvas only after interaction is enabled.
            _flipImage = new FlippableImage(bit, width, height);
            _flipImage.EnableInteraction();
            _parentCanvas.Children.Add(_flipImage);
        }

        /// <summary>
        /// Deattaches content from the screen.
        /// </summary>
        public void Deattach()
        {
            _parentCanvas.Children.Remove(_flipImage);
        }

        private Canvas _parentCanvas;        
        private FlippableImage _flipImage;
          
      }
}
