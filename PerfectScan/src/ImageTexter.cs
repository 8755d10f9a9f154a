/*
 * Lets the user place text labels over a bitmap and then bakes them into a new bitmap. The
 * constructor builds a view-sized clipping canvas that holds an image canvas at the bitmap's pixel
 * size, scaled down to fit by imageTransform; text boxes live on that image canvas, so their
 * positions are in image pixels. Toolbar buttons add boxes, change the font size or color of the
 * selected box, and clear all boxes. Mouse handlers on the clipping canvas drag the selected box
 * (currTextBox with its currTransform). DeliverUpdatedBitmap renders the image canvas into the
 * output bitmap and raises the processed event.
 */
using Microsoft.Phone.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PerfectScan
{
    /// <summary>
    /// toolBar, parentCanvas and RaiseProcessedEvent are not declared here; they come from
    /// ImageProcessor.
    /// </summary>
    public class ImageTexter : ImageProcessor
    {
        private WriteableBitmap currBitmap;
        private List<TextBox> textBoxes;
        /// <summary>
        /// The selected box; currTransform always refers to its RenderTransform, and both are
        /// changed together wherever the selection changes.
        /// </summary>
        private TextBox currTextBox;
        private double currFontSize;
        private Color currColor;
        private SolidColorBrush currColorBrush;
        private CompositeTransform currTransform;

        /// <summary>
        /// Border opacities marking the selected box (1) and the other boxes (0.2).
        /// </summary>
        private double selectedOpacity = 1;
        private double unselectedOpacity = 0.2;

        // parameters describing clip frame
        private Canvas clipCanvas;              // canvas that defines rectangle of image
        /// <summary>
        /// Holds the image and every text box at bitmap pixel size; imageTransform scales it into
        /// the view.
        /// </summary>
        private Canvas imageClipCanvas;
        private Image image;
        private int clipWidth;
        private int clipHeight;

        // transform applied to image inside canvas
        private CompositeTransform imageTransform;

        /// <summary>
        /// toolBar and currColorBrush are assigned before SetupUI because it adds buttons to the
        /// toolbar and the color button displays that brush.
        /// </summary>
        public ImageTexter(Canvas parentCan, WriteableBitmap bit, int width, int height, ToolBar tBar, object operParams)
        {
            clipHeight = height;
            clipWidth = width;
            currFontSize = 20;
            currColor = Colors.Black;
            currColorBrush = new SolidColorBrush(currColor);
            toolBar = tBar;

            SetupUI();

            // parent canvas is container for control
            // add mouse handler for dragging image
            parentCanvas = parentCan;
            clipCanvas = new Canvas();
            clipCanvas.Width = width;
            clipCanvas.Height = height;
            // Clipping to width×height keeps the scaled image from drawing outside the view.
            RectangleGeometry clipRegion = new RectangleGeometry();
            clipRegion.Rect = new Rect(0, 0, width, height);
            clipCanvas.Clip = clipRegion;
            parentCanvas.Children.Add(clipCanvas);
            // Handlers sit on the whole view, so pressing anywhere in it can drag the selected
            // box.
            clipCanvas.MouseLeftButtonDown += OnMouseLeftButtonDown;
            clipCanvas.MouseMove += OnMouseMove;
            clipCanvas.MouseLeftButtonUp += OnMouseLeftButtonUp;
            clipCanvas.MouseLeave += OnMouseLeave;

            // init bitmap elements
            currBitmap = bit;
            image = new Image();
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);

            imageClipCanvas = new Canvas();
            imageClipCanvas.Children.Add(image);
            clipCanvas.Children.Add(imageClipCanvas);
            imageTransform = new CompositeTransform();
            imageClipCanvas.RenderTransform = imageTransform;
            InitBitmapDependents(operParams);

            // compute initial transform for image
            SetTransform();

            textBoxes = new List<TextBox>();
            currTextBox = null;
        }
        // setup to be performed when bitmap changes
        private void InitBitmapDependents(object operParams)
        {
            // The image canvas takes the bitmap's pixel size and is clipped to it, so parts of
            // text boxes beyond the image are not drawn.
            image.Source = currBitmap;
            imageClipCanvas.Width = currBitmap.PixelWidth;
            imageClipCanvas.Height = currBitmap.PixelHeight;
            RectangleGeometry clipRegion = new RectangleGeometry();
            clipRegion.Rect = new Rect(0, 0, currBitmap.PixelWidth, currBitmap.PixelHeight);
            imageClipCanvas.Clip = clipRegion;
        }

        public override void DeliverUpdatedBitmap()
        {
            // With no text boxes, no bitmap is rendered and no event is raised.
            if (textBoxes.Count > 0)
            {
                WriteableBitmap bitmap = CreateOutputImage();
                RaiseProcessedEvent(bitmap);
            }
        }

        public override object GetState()
        {
            // No step parameters are kept, so a saved state restores nothing of the labels.
            return null;
        }

        private void SetupUI()
        {
            toolBar.AddCaptionedButton("/icons/add.png", "add text", OnAddNewClick);
            toolBar.AddCaptionedButton("/icons/fontincrease.png", "increase font", OnFontSizeIncreased);
            toolBar.AddCaptionedButton("/icons/fontdecrease.png", "decrease font", OnFontSizeDecreased);
            // currColorBrush is later recolored in OnColorPickerCompleted, so this button's swatch
            // follows the picked color.
            toolBar.AddCaptionedButton(currColorBrush, "change color", OnFontColorClick);
            toolBar.AddCaptionedButton("/icons/undo.png", "undo", OnUndoClicked);
        }

        private void OnAddNewClick(object sender, RoutedEventArgs e)
        {
            // Dims the previous selection before the new box becomes selected.
            if(currTextBox != null)
            {
                currTextBox.BorderBrush.Opacity = unselectedOpacity;
            }
            // create new text box
            TextBox newTextBox = new TextBox();
            newTextBox.MouseLeftButtonDown += OnTextBoxMouseLeftButtonDown;
            newTextBox.LostFocus += OnTextBoxLostFocus;
            newTextBox.Text = "";
            Canvas.SetLeft(newTextBox, 0);
            Canvas.SetTop(newTextBox, 0);
            // A transparent background lets the image show through the label.
            newTextBox.Background = new SolidColorBrush(Colors.Transparent);
            newTextBox.FontSize = currFontSize;
            newTextBox.Foreground = new SolidColorBrush(currColor);
            currTextBox = newTextBox;
            currTextBox.BorderBrush = new SolidColorBrush(Colors.Red);
            currTextBox.BorderBrush.Opacity = selectedOpacity;
            imageClipCanvas.Children.Add(newTextBox);
            textBoxes.Add(newTextBox);
            // Each box gets its own transform, placed at the bitmap's center in image pixels; for
            // a 801×600 bitmap integer division gives (400, 300) as its top-left corner.
            currTransform = new CompositeTransform();
            currTextBox.RenderTransform = currTransform;
            currTransform.TranslateX = currBitmap.PixelWidth / 2;
            currTransform.TranslateY = currBitmap.PixelHeight / 2;
            newTextBox.Focus();
        }

        /// <summary>
        /// Only the selected box is checked, not the sender; if empty it is removed and the
        /// selection falls back to the last remaining box.
        /// </summary>
        void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // remove last text box if empty
            if(currTextBox != null && currTextBox.Text == "")
            {
                imageClipCanvas.Children.Remove(currTextBox);
                textBoxes.Remove(currTextBox);
                if (textBoxes.Count > 0)
                {
                    currTextBox = textBoxes[textBoxes.Count - 1];
                    currTransform = currTextBox.RenderTransform as CompositeTransform;
                    currTextBox.BorderBrush.Opacity = selectedOpacity;
                }
                else
                {
                    currTextBox = null;
                }
            }
        }

        /// <summary>
        /// Marking the event handled keeps the press from bubbling to the clipping canvas handler,
        /// so selecting a box does not also start a drag.
        /// </summary>
        void OnTextBoxMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            currTextBox.BorderBrush.Opacity = unselectedOpacity;
            currTextBox = sender as TextBox;
            currTransform = currTextBox.RenderTransform as CompositeTransform;
            currTextBox.BorderBrush.Opacity = selectedOpacity;
            e.Handled = true;
        }

        // font parameters changed callbacks
        private void OnFontSizeIncreased(object sender, RoutedEventArgs e)
        {
            // Steps of 10 points with no upper bound; the change applies to the selected box, and
            // new boxes take currFontSize.
            currFontSize += 10;
            OnFontSizeChanged();
        }
        private void OnFontSizeDecreased(object sender, RoutedEventArgs e)
        {
            // The size never drops below 10: from 20 one press gives 10, and further presses do
            // nothing.
            if (currFontSize > 10)
            {
                currFontSize -= 10;
                OnFontSizeChanged();
            }
        }
        private void OnFontColorClick(object sender, RoutedEventArgs e)
        {
            // The current page is cast to EditingPage to reach its LayoutRoot; the picker reports
            // back through OnColorPickerCompleted.
            PhoneApplicationPage myPage = ((App)Application.Current).RootFrame.Content as PhoneApplicationPage;
            ColorPickerForm colorform = new ColorPickerForm(myPage, ((EditingPage)myPage).LayoutRoot, OnColorPickerCompleted);
        }
        /// <summary>
        /// A Back result leaves the color unchanged; otherwise the color is read from the fill of
        /// the rectangle that closed the dialog.
        /// </summary>
        public void OnColorPickerCompleted(DialogUtils dialogUtility)
        {
            // set new color
            if (!dialogUtility.IsDialogResultBack)
            {
                Rectangle rect = dialogUtility.DialogTerminator as Rectangle;
                SolidColorBrush brush = rect.Fill as SolidColorBrush;
                currColor = brush.Color;
                currColorBrush.Color = brush.Color;
                if(currTextBox != null)
                {
                    // The selected box gets the picker's brush itself, while currColor sets the
                    // color for boxes added later.
                    currTextBox.Foreground = brush;
                }
            }
        }
        /// <summary>
        /// Removes every box, not just the last one, by taking index 0 until the list is empty.
        /// </summary>
        private void OnUndoClicked(object sender, RoutedEventArgs e)
        {
            while(textBoxes.Count > 0)
            {
                imageClipCanvas.Children.Remove(textBoxes[0]);
                textBoxes.Remove(textBoxes[0]);
            }
            currTextBox = null;
        }

        // mouse event handlers
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the view ends a drag so a later move without a press does not move the box.
            if (draggingInProgress)
            {
                EndDragUpdate();
            }
        }
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (draggingInProgress)
            {
                EndDragUpdate();
            }
        }
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            Point newPoint;
            if (draggingInProgress)
            {
                newPoint = e.GetPosition(clipCanvas);
                UpdateDrag(newPoint.X, newPoint.Y);
            }
        }
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point newPoint;
            newPoint = e.GetPosition(clipCanvas);
            // StartDragging does nothing unless a box is selected.
            StartDragging(newPoint.X, newPoint.Y);
        }

        // update image transform to fit image inside container
        private void SetTransform()
        {
            // Fits the bitmap into the view while keeping its aspect ratio, centering it on the
            // other axis. For a 480×600 view and a 960×600 bitmap, widthScale 0.5 is the smaller
            // one, so the scale is 0.5 and translateY is (600 − 300) / 2 = 150. For a 480×1200
            // bitmap heightScale 0.5 wins and translateX is (480 − 240) / 2 = 120.
            int width = currBitmap.PixelWidth;
            int height = currBitmap.PixelHeight;
            double widthScale = 1.0 * clipWidth / width;
            double heightScale = 1.0 * clipHeight / height;
            double scale = widthScale;
            double translateX = 0;
            double translateY = (clipHeight - scale * height) / 2;
            if (heightScale < widthScale)
            {
                scale = heightScale;
                translateX = (clipWidth - scale * width) / 2;
                translateY = 0;
            }
            imageTransform.ScaleX = scale;
            imageTransform.ScaleY = scale;
            imageTransform.TranslateX = translateX;
            imageTransform.TranslateY = translateY;
        }

        // set up font components
        private void OnFontSizeChanged()
        {
            if(currTextBox != null)
            {
                currTextBox.FontSize = currFontSize;
            }
        }

        bool draggingInProgress = false;
        Point mouseDown;
        CompositeTransform startTransform = new CompositeTransform();

        private void StartDragging(double mousePointX, double mousePointY)
        {
            if (currTextBox != null)
            {
                draggingInProgress = true;
                // Inverts imageTransform to get image pixels; with scale 0.5 and translateY 150,
                // view point (100, 250) maps to (200, 200).
                double docPointX = (mousePointX - imageTransform.TranslateX) / imageTransform.ScaleX;
                double docPointY = (mousePointY - imageTransform.TranslateY) / imageTransform.ScaleY;
                mouseDown.X = docPointX;
                mouseDown.Y = docPointY;
                // Moves are applied relative to the box position at press time, so the box does
                // not jump to the touch point.
                startTransform.TranslateX = currTransform.TranslateX;
                startTransform.TranslateY = currTransform.TranslateY;
            }
        }
        private void UpdateDrag(double mousePointX, double mousePointY)
        {
            double docPointX = (mousePointX - imageTransform.TranslateX) / imageTransform.ScaleX;
            double docPointY = (mousePointY - imageTransform.TranslateY) / imageTransform.ScaleY;
            double deltax = docPointX - mouseDown.X;
            double deltay = docPointY - mouseDown.Y;
            double newTranslateX = startTransform.TranslateX + deltax;
            double newTranslateY = startTransform.TranslateY + deltay;
            // limit drag to inside image space
            if(newTranslateX < 0)
            {
                newTranslateX = 0;
            }
            // Keeps the box inside the bitmap: with an 800-pixel bitmap and a 100-pixel box, 750
            // clamps to 699. This check runs after the zero check, so a box wider than the bitmap
            // ends up at a negative offset.
            if (newTranslateX + currTextBox.ActualWidth > currBitmap.PixelWidth - 1)
            {
                newTranslateX = currBitmap.PixelWidth - 1 - currTextBox.ActualWidth;
            }
            if (newTranslateY < 0)
            {
                newTranslateY = 0;
            }
            if (newTranslateY + currTextBox.ActualHeight > currBitmap.PixelHeight - 1)
            {
                newTranslateY = currBitmap.PixelHeight - 1 - currTextBox.ActualHeight;
            }
            // set transform to new values
            currTransform.TranslateX = newTranslateX;
            currTransform.TranslateY = newTranslateY;
        }
        private void EndDragUpdate()
        {
            draggingInProgress = false;
        }

        // create output image with the text boxes rendered into it
        private WriteableBitmap CreateOutputImage()
        {
            // The output is the bitmap's pixel size, so labels keep their image-pixel positions.
            WriteableBitmap output = new WriteableBitmap(currBitmap.PixelWidth, currBitmap.PixelHeight);
            // detach image canvas from clipping region
            clipCanvas.Children.Remove(imageClipCanvas);
            imageClipCanvas.RenderTransform = new TranslateTransform();  // undo fitting transform
            // the labels' selection borders are not part of the output
            foreach (TextBox textBox in textBoxes)
                textBox.BorderBrush.Opacity = 0;
            output.Render(imageClipCanvas, null);
            // Invalidate makes the rendered pixels available in the bitmap.
            output.Invalidate();
            return output;
        }
    }
}
