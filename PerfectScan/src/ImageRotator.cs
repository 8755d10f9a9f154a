/*
 * Lets the user rotate a bitmap in 90-degree steps on a canvas and produces the rotated bitmap on
 * request. The rotation is only previewed at first: button clicks change currentRotate, and
 * UpdateTransform fits the image to the clip area through one CompositeTransform, animated for
 * turns and immediate for undo. The pixels are rotated only when DeliverUpdatedBitmap calls the
 * static RotateBitmap, which renders the original through an equivalent transform into a bitmap
 * with swapped dimensions.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Animation;

namespace PerfectScan
{
    public class ImageRotator : ImageProcessor
    {

        private WriteableBitmap bitmap;
        private Image image;

        /// <summary>
        /// The size of the viewing area that the rotated image is scaled to fit.
        /// </summary>
        private Int32 clipWidth;
        private Int32 clipHeight;

        /// <summary>
        /// The single transform on the image; both the immediate path and the storyboard write to
        /// this same instance.
        /// </summary>
        private CompositeTransform currTransform;

        /// <summary>
        /// The accumulated rotation in degrees, a multiple of 90 that may be negative or beyond
        /// 360, such as -90 or 450.
        /// </summary>
        private Double currentRotate;
        
        public ImageRotator(Canvas parentCan,
            WriteableBitmap bit,
            int width,
            int height,
            ToolBar tBar) : base()
        {
            clipHeight = height;
            clipWidth = width;

            toolBar = tBar;
            SetupUI();

            parentCanvas = parentCan;

            bitmap = bit;
            image = new Image();
            image.Source = bitmap;
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            // BitmapCache keeps the image as a cached surface while the transform animates.
            image.CacheMode = new BitmapCache();
            parentCanvas.Children.Add(image);

            currentRotate = 0;
            
            currTransform = new CompositeTransform();
            image.RenderTransform = currTransform;
            // Applies the fit immediately, so the first frame is already scaled and centered.
            UpdateTransform(false);

        }

        public override void DeliverUpdatedBitmap()
        {
            // With no net rotation nothing is raised, so receivers only hear from this processor
            // when the image has actually turned.
            if (Math.Abs(currentRotate) % 360 != 0)
            {
                WriteableBitmap newBitmap = RotateBitmap(bitmap, currentRotate);
                RaiseProcessedEvent(newBitmap);
            }
        }

        public override Object GetState()
        {
            return null;
        }

        private void SetupUI()
        {
            toolBar.AddCaptionedButton("/icons/rotateC.png", "rotate right", OnRotateClockwiseClick);
            toolBar.AddCaptionedButton("/icons/rotateCC.png", "rotate left", OnRotateCounterClockwiseClick);
            toolBar.AddCaptionedButton("/icons/undo.png", "undo", OnUndoClick);
        }

        private void UpdateTransform(Boolean toAnimate)
        {
            // clipW and clipH are the image's width and height as seen after rotation, swapped for
            // 90 and 270 degrees.
            int clipW = bitmap.PixelWidth;
            int clipH = bitmap.PixelHeight;

            if (Math.Abs(currentRotate) % 180 != 0)
            {
                clipW = bitmap.PixelHeight;
                clipH = bitmap.PixelWidth;
            }

            double wscale = 1.0 * clipWidth / clipW;
            double hscale = 1.0 * clipHeight / clipH;

            // Scales to fit the width and centers vertically, unless the height is the tighter
            // limit. Example: a 480x640 area and an 800x600 bitmap give wscale 0.6 and hscale
            // about 1.07, so the scale is 0.6 and targetY is (640 - 360) / 2 = 140. Rotated by 90,
            // the sizes swap to 600x800, both scales are 0.8, and targetY is 0.
            double targetScale = wscale;
            double targetX = 0;
            double targetY = (clipHeight - targetScale * clipH) / 2;

            if (hscale < wscale)
            {
                targetScale = hscale;
                targetX = (clipWidth - targetScale * clipW) / 2;
                targetY = 0;
            }

            CompositeTransform newTransform = new CompositeTransform();
            newTransform.ScaleX = targetScale;
            newTransform.ScaleY = targetScale;

            double angle = currentRotate;
            // Negative rotations map to a positive equivalent, so -90 becomes 270, and -360
            // becomes 360, which falls into none of the offset cases.
            if (currentRotate < 0)
            {
                angle = 360 - Math.Abs(currentRotate) % 360;
            }

            // Rotation turns the image about its top-left corner, which swings it out of the
            // visible area. These offsets shift it back by the rotated width and/or height; in the
            // example above, 90 degrees adds 600 * 0.8 = 480 to targetX.
            if (angle % 360 == 90)
            {
                targetX += clipW * targetScale;
            }
            else if (angle % 360 == 180)
            {
                targetX += clipW * targetScale;
                targetY += clipH * targetScale;
            }
            else if (angle % 360 == 270)
            {
                targetY += clipH * targetScale;
            }

            newTransform.TranslateX = targetX;
            newTransform.TranslateY = targetY;
            // The raw accumulated angle is used rather than the normalized one, so the animation
            // turns in the clicked direction, for example from 0 to -90 instead of from 0 to 270.
            newTransform.Rotation = currentRotate;

            if (toAnimate)
            {
                Animate(newTransform);
                return;
            }

            currTransform.ScaleX = newTransform.ScaleX;
            currTransform.ScaleY = newTransform.ScaleY;
            currTransform.TranslateX = newTransform.TranslateX;
            currTransform.TranslateY = newTransform.TranslateY;
            currTransform.Rotation = newTransform.Rotation;
        }

        private void Animate(CompositeTransform newTransfom)
        {

            // All five properties animate together over 0.15 seconds, each from its current value
            // to the new one.
            Duration duration = new Duration(TimeSpan.FromSeconds(0.15));

            DoubleAnimation scaleXAnimation = new DoubleAnimation();
            DoubleAnimation scaleYAnimation = new DoubleAnimation();
            DoubleAnimation translateXAnimation = new DoubleAnimation();
            DoubleAnimation translateYAnimation = new DoubleAnimation();
            DoubleAnimation rotationAnimation = new DoubleAnimation();

            scaleXAnimation.Duration = duration;
            scaleYAnimation.Duration = duration;
            translateXAnimation.Duration = duration;
            translateYAnimation.Duration = duration;
            rotationAnimation.Duration = duration;

            scaleXAnimation.To = newTransfom.ScaleX;
            scaleYAnimation.To = newTransfom.ScaleY;
            translateXAnimation.To = newTransfom.TranslateX;
            translateYAnimation.To = newTransfom.TranslateY;
            rotationAnimation.To = newTransfom.Rotation;

            Storyboard sb = new Storyboard();
            sb.Duration = duration;

            sb.Children.Add(scaleXAnimation);
            sb.Children.Add(scaleYAnimation);
            sb.Children.Add(translateXAnimation);
            sb.Children.Add(translateYAnimation);
            sb.Children.Add(rotationAnimation);

            Storyboard.SetTarget(scaleXAnimation, currTransform);
            Storyboard.SetTarget(scaleYAnimation, currTransform);
            Storyboard.SetTarget(translateXAnimation, currTransform);
            Storyboard.SetTarget(translateYAnimation, currTransform);
            Storyboard.SetTarget(rotationAnimation, currTransform);
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("(CompositeTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("(CompositeTransform.ScaleY)"));
            Storyboard.SetTargetProperty(translateXAnimation, new PropertyPath("(CompositeTransform.TranslateX)"));
            Storyboard.SetTargetProperty(translateYAnimation, new PropertyPath("(CompositeTransform.TranslateY)"));
            Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath("(CompositeTransform.Rotation)"));
            // Once done, the storyboard is stopped and its end values become the local ones, so
            // that it no longer holds them over later local values such as undo's.
            sb.Completed += delegate(object sender, EventArgs e)
            {
                sb.Stop();
                currTransform.ScaleX = newTransfom.ScaleX;
                currTransform.ScaleY = newTransfom.ScaleY;
                currTransform.TranslateX = newTransfom.TranslateX;
                currTransform.TranslateY = newTransfom.TranslateY;
                currTransform.Rotation = newTransfom.Rotation;
            };
            
            sb.Begin();
        }

        private void OnUndoClick(Object sender, RoutedEventArgs e)
        {
            // Undo drops every turn at once and snaps back without animating.
            currentRotate = 0;
            UpdateTransform(false);
        }

        private void OnRotateClockwiseClick(Object sender, RoutedEventArgs e)
        {
            // Each click turns by a quarter and animates. Angles are not wrapped, so four
            // clockwise clicks leave 360.
            currentRotate += 90;
            UpdateTransform(true);
        }

        private void OnRotateCounterClockwiseClick(Object sender, RoutedEventArgs e)
        {
            currentRotate -= 90;
            UpdateTransform(true);
        }

        public static WriteableBitmap RotateBitmap(WriteableBitmap bitmap, double angleRotate)
        {
            // With no net rotation, the same bitmap instance is returned, not a copy.
            if (Math.Abs(angleRotate) % 360 == 0)
            {
                return bitmap;
            }

            int clipW = bitmap.PixelWidth;
            int clipH = bitmap.PixelHeight;

            if (Math.Abs(angleRotate) % 180 != 0)
            {
                clipW = bitmap.PixelHeight;
                clipH = bitmap.PixelWidth;
            }

            // The original is drawn through a temporary Image, never added to the visual tree,
            // which WriteableBitmap.Render draws with the transform.
            Image image = new Image();
            image.Source = bitmap;

            CompositeTransform newTransform = new CompositeTransform();

            double angle = angleRotate;
            double targetX = 0.0;
            double targetY = 0.0;

            if (angle < 0)
            {
                angle = 360 - Math.Abs(angle) % 360;
            }

            // Offsets here are in pixels, with no scaling. For example, an 800x600 bitmap at -90
            // becomes angle 270, with a 600x800 target and targetY 800.
            if (angle % 360 == 90)
            {
                targetX += clipW;
            }
            else if (angle % 360 == 180)
            {
                targetX += clipW;
                targetY += clipH;
            }
            else if (angle % 360 == 270)
            {
                targetY += clipH;
            }

            newTransform.Rotation = angle;
            newTransform.TranslateX = targetX;
            newTransform.TranslateY = targetY;
            
            WriteableBitmap wrBitmap= new WriteableBitmap(clipW, clipH); 
                       
            wrBitmap.Render(image, newTransform);            
            // Render only queues the drawing, so Invalidate is needed for the rendered pixels to
            // take effect.
            wrBitmap.Invalidate();

            return wrBitmap;
        }

    }

}
