using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    /// <summary>
    /// Page viewer showing one bitmap fitted to the page. Pinch zooms, drag pans and double-tap
    /// animates back to the fitted view; zoom never goes below the fitted scale and the image edges
    /// never move inside the fitted rectangle.
    /// </summary>
    public class FlippableImage : FlippableContent
    {
        //-----------------------------------------------------------------------------
        // FlippableImage constructor for image created from Camera, the full bitmap is displayed directly
        public FlippableImage(WriteableBitmap bitmap, int width, int height)
            : base(width, height)
        {
            jpgStream = null;
            thumbnailBitmap = null;
            fullBitmap = bitmap;
            displayBitmap = fullBitmap;
            InitShared();
        }

        //-----------------------------------------------------------------------------
        // FlippableImage constructor for loaded image form jpeg bitmap stream and thumbnail
        public FlippableImage(BitmapSource thumb, MemoryStream memStream, int width, int height)
            : base(width, height)
        {
            jpgStream = memStream;
            thumbnailBitmap = thumb;
            fullBitmap = null;
            // Loaded pages start on the thumbnail; the full bitmap is decoded from jpgStream only
            // after the first pinch ends, so the stream must stay open while the page is shown.
            displayBitmap = thumb;
            InitShared();
        }

        //-----------------------------------------------------------------------------
        // InitShared method should be used as part of all constructors to ensure proper initialization
        //  of any fields of FlippableImage
        private void InitShared()
        {
            image = new Image();
            image.Source = displayBitmap;
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            this.Children.Add(image);
            pinchCentralPoint = new Point();
            fullScreenTransform = new CompositeTransform();
            currTransform = new CompositeTransform();   
            InitFullScreenTransform(); 
            // currTransform must start equal to fullScreenTransform so IsFlippable reports true
            // for a freshly created page.
            currTransform.ScaleX = fullScreenTransform.ScaleX;
            currTransform.ScaleY = fullScreenTransform.ScaleY;
            currTransform.TranslateX = fullScreenTransform.TranslateX;
            currTransform.TranslateY = fullScreenTransform.TranslateY;
            image.RenderTransform = currTransform;
        }

        //-----------------------------------------------------------------------------
        // Public interface for FlippableContent
        //-----------------------------------------------------------------------------

        public override bool IsFlippable()
        {
            // Exact double comparison works because every reset path copies the four values
            // straight from fullScreenTransform; a page counts as flippable only when it sits
            // exactly at the fitted view.
            if (currTransform.TranslateX == fullScreenTransform.TranslateX &&
                currTransform.TranslateY == fullScreenTransform.TranslateY &&
                currTransform.ScaleX == fullScreenTransform.ScaleX &&
                currTransform.ScaleY == fullScreenTransform.ScaleY)
                    return true;
            return false;
        }

        public override void DisableInteraction()
        {
            DisableInteractionInternal();   
            DisableCacheMode();
        }

        public override void EnableInteraction()
        {
            EnableInteractionInternal();
            EnableCacheMode();
        }

        public override void OnFlippedTo()
        {
        }

        public override void OnFlippedFrom()
        { 
            // Leaving a loaded page drops the full bitmap and goes back to the thumbnail, so the
            // next pinch decodes jpgStream again. A camera page has no thumbnail and keeps its bitmap.
            if (thumbnailBitmap != null)
            {
                fullBitmap = null;
                displayBitmap = thumbnailBitmap;
                image.Source = displayBitmap;
            }
            // The fitted transform depends on displayBitmap's pixel size, so it must be recomputed
            // after the source changes and before currTransform is reset.
            InitFullScreenTransform();
            currTransform.ScaleX = fullScreenTransform.ScaleX;
            currTransform.ScaleY = fullScreenTransform.ScaleY;
            currTransform.TranslateX = fullScreenTransform.TranslateX;
            currTransform.TranslateY = fullScreenTransform.TranslateY;
        }

        //-----------------------------------------------------------------------------
        // Public and protected method specific for FlippableImage, not from base class
        //-----------------------------------------------------------------------------

        //-----------------------------------------------------------------------------
        // ReplaceImageInline method replaces displayed bitmap, keeping current transform
        public void ReplaceImageInline(WriteableBitmap newBitmap)
        {
            // The fitted transform is not recomputed here, so newBitmap is expected to have the
            // same pixel size as the bitmap it replaces.
            displayBitmap = newBitmap;
            image.Source = displayBitmap;
        }

        //-----------------------------------------------------------------------------
        // Following unsubscribes from gestures
        void DisableInteractionInternal()
        {
            // Unsubscribing a handler that is not attached does nothing, so calling this twice is
            // harmless; subscribing twice would fire each gesture handler twice.
            GestureListener gListener = GestureService.GetGestureListener(this);
            gListener.PinchStarted -= OnPinchStarted;
            gListener.PinchDelta -= OnPinchDelta;
            gListener.PinchCompleted -= OnPinchCompleted;
            gListener.DoubleTap -= OnDoubleTap;
            gListener.DragDelta -= OnDragDelta;
        }

        //-----------------------------------------------------------------------------
        // Following subscribes for gestures
        void EnableInteractionInternal()
        {
            GestureListener gListener = GestureService.GetGestureListener(this);
            gListener.PinchStarted += OnPinchStarted;
            gListener.PinchDelta += OnPinchDelta;
            gListener.PinchCompleted += OnPinchCompleted;
            gListener.DoubleTap += OnDoubleTap;
            gListener.DragDelta += OnDragDelta;
        }
        
        //-----------------------------------------------------------------------------
        // We need to disable this cache, because we can come from animation, which
        // requires NO CACHE hack to ensure we block animation        
        void DisableCacheMode()
        {
            image.CacheMode = null;
        }

        //-----------------------------------------------------------------------------
        // We need to enable this cache, because we can come from animation, which
        // requires NO CACHE hack to ensure we block animation        
        void EnableCacheMode()
        {
            image.CacheMode = new BitmapCache();
        }

        //-----------------------------------------------------------------------------
        // InitFullScreenTransform method calculates proper full screen transform parameters
        //  based on bitmap dimensions and current page dimensions
        private void InitFullScreenTransform()
        {
            double pageWidth = GetWidth();
            double pageHeight = GetHeight();
            double newImageWidth = pageWidth;
            double newImageHeight = pageHeight;
            // Fits the bitmap inside the page and keeps its aspect ratio. The smaller of the two
            // axis scales wins, and the other axis is centred. Example: a 480x800 page with a
            // 960x1280 bitmap gives sx 0.5 and sy 0.625; 0.5 is used, translateX is 0 and
            // translateY is (800 - 640) / 2 = 80.
            double imageScale1Dx = (double)newImageWidth / (double)displayBitmap.PixelWidth;
            double imageScale1Dy = (double)newImageHeight / (double)displayBitmap.PixelHeight;

            double scaleFactor = imageScale1Dx;
            double translateX = (pageWidth - newImageWidth) / 2;
            double translateY = (pageHeight - (scaleFactor * displayBitmap.PixelHeight)) / 2;

            if (imageScale1Dy < imageScale1Dx)
            {
                scaleFactor = imageScale1Dy;
                translateX = (pageWidth - (scaleFactor * displayBitmap.PixelWidth)) / 2;
                translateY = (pageHeight - newImageHeight) / 2;
            }

            fullScreenTransform.ScaleX = scaleFactor;
            fullScreenTransform.ScaleY = scaleFactor;
            fullScreenTransform.TranslateX = translateX;
            fullScreenTransform.TranslateY = translateY;
        }

        //-----------------------------------------------------------------------------
        // OnPinchStarted method handles starting of pinch (2-finger zoom) gesture. Since pinch operation
        //  is stateful, this method initializes the state of pinch operation (start zoom level, center of
        //  zoom, etc...)
        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            Point gesturePoint1 = e.GetPosition(this, 0);    // get first touch point
            Point gesturePoint2 = e.GetPosition(this, 1);    // get second touch point
            // The pinch centre is stored relative to the image origin so that zooming keeps this
            // point fixed under the fingers.
            pinchCentralPoint.X = (gesturePoint1.X + gesturePoint2.X) / 2 - currTransform.TranslateX;
            pinchCentralPoint.Y = (gesturePoint1.Y + gesturePoint2.Y) / 2 - currTransform.TranslateY;
            pinchStartScale = currTransform.ScaleX;
            pinchStartTransX = currTransform.TranslateX;
            pinchStartTransY = currTransform.TranslateY;
        }

        //-----------------------------------------------------------------------------
        // OnPinchDelta method handles change in pinch gesture. It takes care of zooming content
        //  and limiting it to proper bounds of the page
        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            double scaleChange = e.DistanceRatio;
            // Scale and translation come from the values at pinch start times the cumulative
            // DistanceRatio, not from the previous delta, so rounding does not build up during the
            // gesture.
            double newScale = pinchStartScale * scaleChange;
            // Keeps the pinch centre fixed on screen. Example: start translate 0, centre 100 and
            // ratio 1.5 give transX = 0 - 0.5 * 100 = -50.
            double transX = pinchStartTransX - (scaleChange - 1) * pinchCentralPoint.X;
            double transY = pinchStartTransY - (scaleChange - 1) * pinchCentralPoint.Y;
            if (newScale > fullScreenTransform.ScaleX)
            {
                currTransform.ScaleX = newScale;
                currTransform.ScaleY = newScale;
                // Clamps translation so the scaled image always covers the fitted rectangle. The
                // left or top edge may not move right of the fitted edge, and the right or bottom
                // edge may not move inside it.
                if (transX > fullScreenTransform.TranslateX)
                {
                    currTransform.TranslateX = fullScreenTransform.TranslateX;
                }
                else if (transX + newScale * displayBitmap.PixelWidth < fullScreenTransform.TranslateX + fullScreenTransform.ScaleX * displayBitmap.PixelWidth)
                {
                    currTransform.TranslateX = fullScreenTransform.TranslateX + fullScreenTransform.ScaleX * displayBitmap.PixelWidth -
                        newScale * displayBitmap.PixelWidth;
                }
                else
                {
                    currTransform.TranslateX = transX;
                }
                if (transY > fullScreenTransform.TranslateY)
                {
                    currTransform.TranslateY = fullScreenTransform.TranslateY;
                }
                else if (transY + newScale * displayBitmap.PixelHeight < fullScreenTransform.TranslateY + fullScreenTransform.ScaleY * displayBitmap.PixelHeight)
                {
                    currTransform.TranslateY = fullScreenTransform.TranslateY + fullScreenTransform.ScaleY * displayBitmap.PixelHeight -
                        newScale * displayBitmap.PixelHeight;
                }
                else
                {
                    currTransform.TranslateY = transY;
                }
            }
            else // too much zoom out, so just reset parameters
            {
                // Pinching at or below the fitted scale snaps back to the fitted view exactly,
                // which makes IsFlippable true again.
                currTransform.ScaleX = fullScreenTransform.ScaleX;
                currTransform.ScaleY = fullScreenTransform.ScaleY;
                currTransform.TranslateX = fullScreenTransform.TranslateX;
                currTransform.TranslateY = fullScreenTransform.TranslateY;
            }
        }

        //-----------------------------------------------------------------------------
        // OnPinchCompleted method performs operation of switching from thumbnail to full-scale bitmap
        //  when zoom is big enough, so better visual resolution                
        private void OnPinchCompleted(object sender, PinchGestureEventArgs e)
        {
            // Runs only while the thumbnail is shown. A camera page already has fullBitmap, so it
            // never gets here; if it did, jpgStream would be null.
            if (fullBitmap == null)
            {
                // we are already into standalone jpeg memory stream 
                fullBitmap = new BitmapImage();
                // An earlier decode left the stream at its end.
                jpgStream.Seek(0, SeekOrigin.Begin);
                fullBitmap.SetSource(jpgStream);
                displayBitmap = fullBitmap;
                image.Source = displayBitmap;
                InitFullScreenTransform();
                // Rescales so the on-screen size stays the same when the higher-resolution bitmap
                // replaces the thumbnail. Example: scale 2 with a 240px thumbnail and a 960px full
                // bitmap becomes 0.5. Translation is kept as is.
                currTransform.ScaleX = (currTransform.ScaleX * thumbnailBitmap.PixelWidth) / fullBitmap.PixelWidth;
                currTransform.ScaleY = (currTransform.ScaleY * thumbnailBitmap.PixelHeight) / fullBitmap.PixelHeight;
            }
        }

        //-----------------------------------------------------------------------------
        // OnDragDelta method handles Drag/Pan gesture, so user can move page around
        //  The method ensures proper bounds are used for page position
        private void OnDragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            // Panning is allowed only when zoomed; at the fitted scale the drag is left to the
            // flipping container.
            if (currTransform.ScaleX != fullScreenTransform.ScaleX)
            {
                double calcTransX = currTransform.TranslateX + e.HorizontalChange;
                double calcTransY = currTransform.TranslateY + e.VerticalChange;
                if (calcTransX > fullScreenTransform.TranslateX)
                {
                    currTransform.TranslateX = fullScreenTransform.TranslateX;
                }
                else if (calcTransX + currTransform.ScaleX * displayBitmap.PixelWidth < fullScreenTransform.TranslateX + fullScreenTransform.ScaleX * displayBitmap.PixelWidth)
                {
                    currTransform.TranslateX = fullScreenTransform.TranslateX + fullScreenTransform.ScaleX * displayBitmap.PixelWidth -
                        currTransform.ScaleX * displayBitmap.PixelWidth;
                }
                else
                {
                    currTransform.TranslateX = calcTransX;
                }
                if (calcTransY > fullScreenTransform.TranslateY)
                {
                    currTransform.TranslateY = fullScreenTransform.TranslateY;
                }
                else if (calcTransY + currTransform.ScaleX * displayBitmap.PixelHeight < fullScreenTransform.TranslateY + fullScreenTransform.ScaleY * displayBitmap.PixelHeight)
                {
                    currTransform.TranslateY = fullScreenTransform.TranslateY + fullScreenTransform.ScaleY * displayBitmap.PixelHeight -
                        currTransform.ScaleX * displayBitmap.PixelHeight;
                }
                else
                {
                    currTransform.TranslateY = calcTransY;
                }
            }
        }

        //-----------------------------------------------------------------------------
        // OnDoubleTap method handles double tap gesture, when we tap twice in fast sequence
        //  and it will just reset zoom level to normal with an animation (storyboard)
        private void OnDoubleTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            Duration dur = new Duration(TimeSpan.FromSeconds(0.2));
            DoubleAnimation scaleXAnimation = new DoubleAnimation();
            DoubleAnimation scaleYAnimation = new DoubleAnimation();
            DoubleAnimation translateXAnimation = new DoubleAnimation();
            DoubleAnimation translateYAnimation = new DoubleAnimation();
            scaleXAnimation.Duration = dur;
            scaleYAnimation.Duration = dur;
            translateXAnimation.Duration = dur;
            translateYAnimation.Duration = dur;
            scaleXAnimation.To = fullScreenTransform.ScaleX;
            scaleYAnimation.To = fullScreenTransform.ScaleY;
            translateXAnimation.To = fullScreenTransform.TranslateX;
            translateYAnimation.To = fullScreenTransform.TranslateY;
            animStoryBoard = new Storyboard();
            animStoryBoard.Completed += OnStoryBoardCompleted;
            animStoryBoard.Duration = dur;
            animStoryBoard.Children.Add(scaleXAnimation);
            animStoryBoard.Children.Add(scaleYAnimation);
            animStoryBoard.Children.Add(translateXAnimation);
            animStoryBoard.Children.Add(translateYAnimation);

            Storyboard.SetTarget(scaleXAnimation, currTransform);
            Storyboard.SetTarget(scaleYAnimation, currTransform);
            Storyboard.SetTarget(translateXAnimation, currTransform);
            Storyboard.SetTarget(translateYAnimation, currTransform);
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("(CompositeTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("(CompositeTransform.ScaleY)"));
            Storyboard.SetTargetProperty(translateXAnimation, new PropertyPath("(CompositeTransform.TranslateX)"));
            Storyboard.SetTargetProperty(translateYAnimation, new PropertyPath("(CompositeTransform.TranslateY)"));
            // Gestures stay off during the animation so a pinch or drag cannot fight the
            // storyboard; they are turned back on in OnStoryBoardCompleted.
            DisableInteractionInternal();
            animStoryBoard.Begin();
        }
        private MemoryStream jpgStream;
        private BitmapSource thumbnailBitmap;
        private BitmapSource fullBitmap;
        private BitmapSource displayBitmap;
        private Image image;
        private CompositeTransform fullScreenTransform;
        private CompositeTransform currTransform;
        private Storyboard animStoryBoard;

        // Pinch (2-finger zoom) related operations are stateful, so we need to keep track
        //  of pinch start parameters, to ensure well-behaved zoom in and zoom out operations
        private double pinchStartScale;
        private double pinchStartTransX;
        private double pinchStartTransY;
        private Point pinchCentralPoint;

        //-----------------------------------------------------------------------------
        // OnStoryBoardCompleted just enables all gestures and handling, once animation is complete
        //  The storyboard is stopped so that it no longer holds its end values over later local ones
        void OnStoryBoardCompleted(object sender, EventArgs e)
        {
            animStoryBoard.Stop();
            currTransform.ScaleX = fullScreenTransform.ScaleX;
            currTransform.ScaleY = fullScreenTransform.ScaleY;
            currTransform.TranslateX = fullScreenTransform.TranslateX;
            currTransform.TranslateY = fullScreenTransform.TranslateY;
            EnableInteractionInternal();
        }
    }
}
