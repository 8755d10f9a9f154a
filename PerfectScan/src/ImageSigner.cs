/*
 * Lets the user stamp signature images onto a page bitmap, place and resize them, and flatten the
 * result into a new bitmap. Three canvases are nested. clipCanvas is clipped to the view size and
 * takes pointer input. imageClipCanvas is bitmap-sized, scaled by imageTransform to fit the view,
 * and holds the page image plus one Border per signature, each with its own CompositeTransform.
 * Pointer positions are mapped back through imageTransform into bitmap pixels, so drags move the
 * newest signature in bitmap coordinates. Signatures are chosen in a SignaturePickerDialog whose
 * static reference lets GetState record an open picker for a later instance to reopen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public class ImageSigner : ImageProcessor
    {
        private WriteableBitmap currBitmap;
        /// <summary>
        /// Every placed signature in placement order. The newest is currSignBitmap, and its
        /// transform currTransform is the only one that zoom and drag change.
        /// </summary>
        List<Border> signBitmaps;
        Border currSignBitmap;
        CompositeTransform currTransform;
        private Canvas clipCanvas;
        private Canvas imageClipCanvas;
        private Image image;

        private int clipWidth;
        private int clipHeight;
        private CompositeTransform imageTransform;

        /// <summary>
        /// Drag state: mouseDown is the press point in bitmap pixels, and startTransform keeps only
        /// the signature's translation at press time.
        /// </summary>
        private bool draggingInProgress;
        private Point mouseDown;
        private CompositeTransform startTransform;

        /// <summary>
        /// Static, so it outlives an instance: non-null while a picker is open, and set back to
        /// null once the picker returns.
        /// </summary>
        private static SignaturePickerDialog signaturePickerForm;

        /// <summary>
        /// toolBar must be assigned before SetupUI adds buttons to it. A non-null operParams, as
        /// produced by GetState, reopens the picker when none is open.
        /// </summary>
        public ImageSigner(Canvas parentCan, WriteableBitmap bit, int width, int height, ToolBar tBar, object operParams)
        {
            clipHeight = height;
            clipWidth = width;
            toolBar = tBar;

            SetupUI();

            parentCanvas = parentCan;
            clipCanvas = new Canvas();
            clipCanvas.Width = width;
            clipCanvas.Height = height;
            RectangleGeometry mask = new RectangleGeometry();
            mask.Rect = new Rect(0, 0, width, height);
            // The clip keeps signatures dragged or scaled past the view from drawing outside its
            // width and height.
            clipCanvas.Clip = mask;
            parentCanvas.Children.Add(clipCanvas);

            clipCanvas.MouseLeftButtonDown += OnMouseLeftButtonDown;
            clipCanvas.MouseMove += OnMouseMove;
            clipCanvas.MouseLeftButtonUp += OnMouseLeftButtonUp;
            clipCanvas.MouseLeave += OnMouseLeave;

            currBitmap = bit;

            image = new Image();
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);

            // The page image and the signature borders share this canvas, so one transform
            // positions both, and rendering it yields the signed page.
            imageClipCanvas = new Canvas();
            imageClipCanvas.Children.Add(image);
            clipCanvas.Children.Add(imageClipCanvas);

            imageTransform = new CompositeTransform();
            imageClipCanvas.RenderTransform = imageTransform;

            InitBitmapDependents();
            SetTransform();

            signBitmaps = new List<Border>();
            currSignBitmap = null;
            draggingInProgress = false;
            mouseDown = new Point();
            startTransform = new CompositeTransform();

            if (signaturePickerForm == null && operParams != null)
            {
                AddNewSignature();
            }
        }

        private void SetupUI()
        {
            toolBar.AddCaptionedButton("/icons/add.png", "add", OnAddNewClick);
            toolBar.AddCaptionedButton("/icons/fontincrease.png", "increase size", OnZoominClicked);
            toolBar.AddCaptionedButton("/icons/fontdecrease.png", "decrease size", OnZoomoutClicked);
            toolBar.AddCaptionedButton("/icons/undo.png", "undo", OnUndoClicked);
        }

        /// <summary>
        /// Sizes and clips the inner canvas to the bitmap's pixel size, so any part of a signature
        /// beyond the page edge is cut off both on screen and in the output.
        /// </summary>
        private void InitBitmapDependents()
        {
            image.Source = currBitmap;            
            imageClipCanvas.Width = currBitmap.PixelWidth;
            imageClipCanvas.Height = currBitmap.PixelHeight;
            RectangleGeometry mask = new RectangleGeometry();
            mask.Rect = new Rect(0, 0, currBitmap.PixelWidth, currBitmap.PixelHeight);
            imageClipCanvas.Clip = mask;
        }

        /// <summary>
        /// Fits the bitmap inside the clip area at its own aspect ratio, centred along the axis
        /// with spare room. For a 480x800 view and a 1000x2000 bitmap, width gives 0.48 and height
        /// 0.4. The smaller 0.4 wins, the image becomes 400 wide and is shifted 40 right and 0
        /// down.
        /// </summary>
        private void SetTransform()
        {
            // calculate scale and offset

            int bitWidth = currBitmap.PixelWidth;
            int bitHeight = currBitmap.PixelHeight;

            double ScaleAfterWidthBorder = 1.0 * clipWidth / bitWidth;
            double ScaleAfterHeightBorder = 1.0 * clipHeight / bitHeight;

            double scale = ScaleAfterWidthBorder;
            double horOffset = 0;
            double verOffset = (clipHeight - scale * bitHeight) / 2;

            if (ScaleAfterHeightBorder < ScaleAfterWidthBorder)
            {
                scale = ScaleAfterHeightBorder;
                horOffset = (clipWidth - scale * bitWidth) / 2;
                verOffset = 0;
            }

            imageTransform.ScaleX = scale;
            imageTransform.ScaleY = scale;
            imageTransform.TranslateX = horOffset;
            imageTransform.TranslateY = verOffset;
        }

        public override void DeliverUpdatedBitmap()
        {
            // With no signature placed no event is raised, so callers hear nothing when the page
            // is unchanged.
            if (signBitmaps.Count > 0)
            {                
                WriteableBitmap outImage = CreateOutputImage();
                RaiseProcessedEvent(outImage);
            }
        }

        /// <summary>
        /// The single true element is only a marker; the constructor checks only that operParams is
        /// non-null.
        /// </summary>
        public override object GetState()
        {
            if (signaturePickerForm != null)
            {
                return new object[] { true };
            }
            else
            {
                return null;
            }
        }

        private void OnAddNewClick(Object sender, RoutedEventArgs e)
        {
            AddNewSignature();
        }

        private void AddNewSignature()
        {
            List<Signature> sigList = SignatureManager.GetAllSignatures();

            // The current page must be an EditingPage, or the cast throws; its LayoutRoot hosts
            // the dialog.
            PhoneApplicationPage page =
                ((App)Application.Current).RootFrame.Content as PhoneApplicationPage;
            var editingPage = (EditingPage)page;
            signaturePickerForm = new SignaturePickerDialog(page, editingPage.LayoutRoot, OnNewSignaturePicked);
            signaturePickerForm._donateNewSignatureEvent += OnDonateNewSignature;
            signaturePickerForm._signatureDeletedEvent += OnSignatureDeleted;

            // Every stored signature is loaded into the picker before it is shown.
            for (int i = 0; i < sigList.Count; ++i)
            {
                signaturePickerForm.AddSignature(sigList[i]);
            }

            signaturePickerForm.Show();
        }

        private void OnSignatureDeleted(Signature signature)
        {
            SignatureManager.DeleteSignature(signature);
        }

        private void OnDonateNewSignature()
        {
            PhoneApplicationPage page = ((App)Application.Current).RootFrame.Content as PhoneApplicationPage;
            page.NavigationService.Navigate(new Uri("/DonateSignaturePage.xaml", UriKind.Relative));
        }

        public void OnNewSignaturePicked(DialogUtils dialogUtility)
        {
            // Going back closes the picker without adding a signature.
            if (dialogUtility.DialogResult == "_BACK_")
            {
                signaturePickerForm = null;
                return;
            }
            
            SignaturePickerDialog form = dialogUtility.Dialog as SignaturePickerDialog;           
            Image selectedSignature = form.GetSelectedImage();            
            // Clearing the dialog's children detaches the selected Image, which can then become
            // the child of the new Border, since an element can have only one parent.
            form.ClearChildren();

            // Only the newest signature keeps the 1-pixel red outline, marking it as the one that
            // zoom and drag will change.
            if (currSignBitmap != null)
            {
                currSignBitmap.BorderThickness = new Thickness(0);
            }

            Border newSignBitmap = new Border();
            newSignBitmap.BorderThickness = new Thickness(1);
            newSignBitmap.BorderBrush = new SolidColorBrush(Colors.Red);
            newSignBitmap.CacheMode = new BitmapCache();
            Canvas.SetLeft(newSignBitmap, 0);
            Canvas.SetTop(newSignBitmap, 0);
            
            currTransform = new CompositeTransform();
            currSignBitmap = newSignBitmap;
            newSignBitmap.RenderTransform = currTransform;

            newSignBitmap.Child = selectedSignature;

            // New signatures start at the bitmap's top-left corner at their natural size.
            signBitmaps.Add(newSignBitmap);
            imageClipCanvas.Children.Add(newSignBitmap);

            signaturePickerForm = null;
        }

        /// <summary>
        /// Removes every placed signature, not only the last one.
        /// </summary>
        private void OnUndoClicked(Object sender, RoutedEventArgs e)
        {            
            while (signBitmaps.Count > 0)
            {
                imageClipCanvas.Children.Remove(signBitmaps[0]);                
                signBitmaps.Remove(signBitmaps[0]);
            }
            currSignBitmap = null;
        }

        private void OnZoominClicked(Object sender, RoutedEventArgs e)
        {            
            if (currTransform != null)
            {
                // Each click adds 0.05 to the scale. Since no centre is set, the signature grows
                // from its top-left corner.
                currTransform.ScaleX += 0.05;
                currTransform.ScaleY += 0.05;                
            }
        }

        private void OnZoomoutClicked(Object sender, RoutedEventArgs e)
        {            
            // Shrinking stops once ScaleX is 0.05 or less, so the scale never reaches zero or
            // below.
            if (currTransform != null && currTransform.ScaleX > 0.05)
            {
                currTransform.ScaleX -= 0.05;
                currTransform.ScaleY -= 0.05;                
            }
        }

        /// <summary>
        /// Leaving the canvas ends a drag just as releasing the button does, so later moves without
        /// a new press change nothing.
        /// </summary>
        private void OnMouseLeave(Object sender, MouseEventArgs e)
        {
            if (draggingInProgress)
            {
                EndDragUpdate();
            }
        }

        private void OnMouseLeftButtonUp(Object sender, MouseButtonEventArgs e)
        {
            if (draggingInProgress)
            {
                EndDragUpdate();
            }
        }

        private void OnMouseMove(Object sender, MouseEventArgs e)
        {
            if (draggingInProgress)
            {
                UpdateDrag(e.GetPosition(clipCanvas).X, e.GetPosition(clipCanvas).Y);
            }
        }

        private void OnMouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            // A press starts a drag only when a signature has been placed.
            StartDragging(e.GetPosition(clipCanvas).X, e.GetPosition(clipCanvas).Y);
        }

        private void StartDragging(double mousePointX, double mousePointY)
        {
            if (currSignBitmap != null)
            {
                draggingInProgress = true;

                // Inverts imageTransform to turn view coordinates into bitmap pixels. With scale
                // 0.4 and offset 40, view x 240 becomes (240 - 40) / 0.4 = 500.
                double docPointX = (mousePointX - imageTransform.TranslateX) / imageTransform.ScaleX;
                double docPointY = (mousePointY - imageTransform.TranslateY) / imageTransform.ScaleY;

                mouseDown.X = docPointX;
                mouseDown.Y = docPointY;

                // Each move adds the pointer's total bitmap-space displacement since the press to
                // this saved translation, so small errors do not accumulate between moves.
                startTransform.TranslateX = currTransform.TranslateX;
                startTransform.TranslateY = currTransform.TranslateY;
            }
        }

        private void UpdateDrag(double mousePointX, double mousePointY)
        {
            double docPointX = (mousePointX - imageTransform.TranslateX) / imageTransform.ScaleX;
            double docPointY = (mousePointY - imageTransform.TranslateY) / imageTransform.ScaleY;

            double deltaX = docPointX - mouseDown.X;
            double deltaY = docPointY - mouseDown.Y;

            double newX = startTransform.TranslateX + deltaX;
            double newY = startTransform.TranslateY + deltaY;

            // Clamps the signature's top-left corner to the range from 0 to the pixel size minus
            // 21; a width of 1000 limits x to 0..979. The signature's own size is not included, so
            // the rest of it may be clipped at the edge.
            if (newX < 0)
            {
                newX = 0;
            }
            if (newX + 20 > currBitmap.PixelWidth - 1)
            {
                newX = currBitmap.PixelWidth - 1 - 20;
            }
            if (newY < 0)
            {
                newY = 0;
            }
            if (newY + 20 > currBitmap.PixelHeight - 1)
            {
                newY = currBitmap.PixelHeight - 1 - 20;
            }

            currTransform.TranslateX = newX;
            currTransform.TranslateY = newY;
        }

        private void EndDragUpdate()
        {
            draggingInProgress = false;
        }

        private WriteableBitmap CreateOutputImage()
        {
            // The output has the source bitmap's pixel size, whatever the view size is.
            WriteableBitmap outImage = new WriteableBitmap(currBitmap.PixelWidth, currBitmap.PixelHeight);
            // Detaching the canvas and replacing the fitted transform with an empty translation
            // makes it render at one bitmap pixel per unit from the origin. After this call the
            // page is no longer shown in the view.
            clipCanvas.Children.Remove(imageClipCanvas);
            imageClipCanvas.RenderTransform = new TranslateTransform();
            outImage.Render(imageClipCanvas, null);
            // Invalidate makes the rendered content take effect in the bitmap's pixels before the
            // bitmap is returned.
            outImage.Invalidate();
            return outImage;
        }
    }
}
