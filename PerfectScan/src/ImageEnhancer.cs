/*
 * Shows a bitmap scaled to fit a clip area on a canvas and lets the user replace it with a
 * filtered copy. The enhance button runs every filter in processFunctions on a horizontal strip
 * chosen by FindSampleRec and shows the results in an EnhanceMethodPicker. OnEnhanceMethodPicked
 * then applies the picked filter to the full bitmap. The previous bitmap is kept for one undo
 * step, and both apply and undo pass the new bitmap to RaiseProcessedEvent. GetState saves the
 * strip and whether a picker is open as five doubles, and the constructor reads them back to
 * restore both. The picker reference is static, so all instances share it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Microsoft.Phone.Controls;
using profiler;

namespace PerfectScan
{
    public class ImageEnhancer : ImageProcessor
    {
        /// <summary>
        /// Bitmap currently shown. Each filter returns a new bitmap, so the previous one stays
        /// intact for undo.
        /// </summary>
        private WriteableBitmap currBitmap;
        /// <summary>
        /// Holds only the bitmap from before the last applied filter; it is null when there is
        /// nothing to undo.
        /// </summary>
        private WriteableBitmap undoBitmap;
        private Image image;
        private int clipWidth;
        private int clipHeight;

        /// <summary>
        /// These are indexes into the rgb scratch arrays, not bit offsets.
        /// </summary>
        private static byte RED = 2;
        private static byte GREEN = 1;
        private static byte BLUE = 0;
        /// <summary>
        /// Alpha 255 with all colour bits zero, i.e. opaque black as an ARGB int; the -1 used below
        /// is opaque white.
        /// </summary>
        private static int opaque = (255 << 24);

        /// <summary>
        /// Clip size and currBitmap are set before FindSampleRec runs, because it reads them.
        /// </summary>
        public ImageEnhancer(Canvas parentCan, WriteableBitmap bit, int width, int height, ToolBar tBar, Object operParams)
        {
            clipHeight = height;
            clipWidth = width;
            toolBar = tBar;
            SetupUI();

            parentCanvas = parentCan;
            currBitmap = bit;
            image = new Image();
            image.Source = currBitmap;
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            image.CacheMode = new BitmapCache();
            parentCanvas.Children.Add(image);

            // The picker lists previews in this order, so the index it returns selects the same
            // entry here.
            processFunctions = new ProcessFunction[5];
            processFunctions[0] = EnhanceContrast2;
            processFunctions[1] = ToGrayscaleEnhanceContrast;
            processFunctions[2] = EnhanceBrightnessPlus;
            processFunctions[3] = ToGrayscale;
            processFunctions[4] = Binarize;

            currTransform = new CompositeTransform();
            image.RenderTransform = currTransform;
            UpdateTransform();


            // operParams is the array from GetState: the strip's left, top, width and height, then
            // 1 if a picker was open.
            if (operParams == null)
            {
                sampleRect = FindSampleRec();
            }
            else
            {
                double[] pars = (double[])operParams;
                sampleRect = new Rect(pars[0], pars[1], pars[2], pars[3]);
                // Reopen the picker only if no instance currently holds one.
                if (pars[4] != 0 && enhancePickerForm == null)
                {
                    ShowProcessChooser();
                }
            }
        }

        private delegate WriteableBitmap ProcessFunction(WriteableBitmap wb);
        private ProcessFunction[] processFunctions;
        private CompositeTransform currTransform;
        /// <summary>
        /// Strip of currBitmap used for previews, in bitmap pixels. It stays valid after filtering
        /// because every filter keeps the bitmap's size.
        /// </summary>
        private Rect sampleRect;

        public override void DeliverUpdatedBitmap()
        {
        }

        /// <summary>
        /// The layout matches what the constructor reads back.
        /// </summary>
        public override Object GetState()
        {
            double[] operParams = new double[5];
            operParams[0] = sampleRect.Left;
            operParams[1] = sampleRect.Top;
            operParams[2] = sampleRect.Width;
            operParams[3] = sampleRect.Height;
            if (enhancePickerForm != null)
            {
                operParams[4] = 1;
            }
            else
            {
                operParams[4] = 0;
            }
            return operParams;
        }

        private void SetupUI()
        {
            toolBar.AddCaptionedButton("/icons/edit.png", "enhance", new RoutedEventHandler(OnProcessClicked));
            toolBar.AddCaptionedButton("/icons/undo.png", "undo", new RoutedEventHandler(OnUndoClick));

        }

        /// <summary>
        /// Fits the whole bitmap into the clip area with one scale and centres it along the axis
        /// that has room to spare. Example: a 480x800 clip and a 960x1280 bitmap give width scale
        /// 0.5 and height scale 0.625, so the scale is 0.5, dx is 0 and dy is (800 - 640) / 2 = 80.
        /// A 960x2000 bitmap gives a scale of 0.4 and dx (480 - 384) / 2 = 48.
        /// </summary>
        private void UpdateTransform()
        {
            int currBitmapWidth = currBitmap.PixelWidth;
            int currBitmapHeight = currBitmap.PixelHeight;

            double widthScale = (1.0 * clipWidth) / currBitmapWidth;

            double heightScale = (1.0 * clipHeight) / (currBitmapHeight);

            double scaleFactor = widthScale;

            double dx = 0;
            double dy = ((clipHeight) - scaleFactor * currBitmapHeight) / 2;

            if (heightScale < widthScale)
            {
                scaleFactor = heightScale;
                dx = (clipWidth - scaleFactor * currBitmapWidth) / 2;
                dy = 0;
            }

            currTransform.ScaleX = scaleFactor;
            currTransform.ScaleY = scaleFactor;
            currTransform.TranslateX = dx;
            currTransform.TranslateY = dy;
        }

        /// <summary>
        /// Picks the band of sSize full-width rows whose row-to-row changes add up to the most.
        /// </summary>
        private Rect FindSampleRec()
        {
            // Uses integer arithmetic: a 480x800 clip and a 960-pixel-wide bitmap give (775 * 960)
            // / (5 * 480) = 310 rows. A negative result becomes 1.
            int sSize = (clipHeight - 25) * currBitmap.PixelWidth / (5 * clipWidth);
            if (sSize < 0)
            {
                sSize = 1;
            }
            // This cap keeps windowSums at least one element long; the method still needs a bitmap
            // at least two rows high, because rowDifferences[1] is read.
            if (sSize > currBitmap.PixelHeight - 1)
            {
                sSize = currBitmap.PixelHeight - 1;
            }

            int width = currBitmap.PixelWidth;
            int dx = 0;

            int[] pixels = currBitmap.Pixels;

            double[] sums = new double[currBitmap.PixelHeight];
            double[] rowDifferences = new double[currBitmap.PixelHeight];
            double[] windowSums = new double[currBitmap.PixelHeight - sSize];

            for (int i = 0; i < currBitmap.PixelHeight; i++)
            {
                sums[i] = 0;
                rowDifferences[i] = 0;
                for (int j = 0; j < currBitmap.PixelWidth; j += 3)
                {
                    // Casting to byte keeps the lowest 8 bits, the blue channel, of every third
                    // pixel in the row.
                    sums[i] += (byte)pixels[i * currBitmap.PixelWidth + j];
                }
            }

            for (int i = 1; i < currBitmap.PixelHeight; i++)
            {
                rowDifferences[i] = Math.Abs(sums[i] - sums[i - 1]);
            }
            // Row 0 has no row above it, so it copies row 1's difference.
            rowDifferences[0] = rowDifferences[1];

            // windowSums[i] is the total of rowDifferences[i] through rowDifferences[i + sSize -
            // 1].
            double windowSum = 0;
            for (int i = 0; i < sSize; i++)
            {
                windowSum += rowDifferences[i];
            }
            windowSums[0] = windowSum;

            for (int i = 1; i < currBitmap.PixelHeight - sSize; i++)
            {
                // Slides the window by one row: drop the row leaving at the top and add the one
                // entering at the bottom. With sSize 3, windowSums[1] = windowSums[0] - rd[0] +
                // rd[3].
                windowSum = windowSum - rowDifferences[i - 1] + rowDifferences[i + sSize - 1];
                windowSums[i] = windowSum;
            }

            int maxRowIndex = 0;
            double maxRowValue = windowSums[0];
            for (int i = 1; i < currBitmap.PixelHeight - sSize; i++)
            {
                // The strict comparison keeps the topmost band when values tie.
                if (windowSums[i] > maxRowValue)
                {
                    maxRowValue = windowSums[i];
                    maxRowIndex = i;
                }
            }

            // The strip always spans the full width, starting at x 0.
            return new Rect(dx, maxRowIndex, width, sSize);
        }

        /// <summary>
        /// Copies the sampleRect rows out of currBitmap, so the rectangle must lie inside it.
        /// </summary>
        private WriteableBitmap GetSampleBitmap()
        {
            WriteableBitmap wbSample = new WriteableBitmap((int)sampleRect.Width, (int)sampleRect.Height);
            int[] pixels = currBitmap.Pixels;
            int[] pixelsSample = wbSample.Pixels;
            for (int n = 0; n < sampleRect.Height; n++)
            {
                // BlockCopy counts bytes, hence the factor 4 per int pixel. The source offset is
                // the row start plus the left edge.
                Buffer.BlockCopy(pixels, (int)((sampleRect.Top + n) * currBitmap.PixelWidth + sampleRect.Left) * 4, pixelsSample, (int)(n * sampleRect.Width) * 4, (int)sampleRect.Width * 4);
            }
            return wbSample;
        }

        /// <summary>
        /// Undo has a single level: after restoring, undoBitmap is cleared, so a second click does
        /// nothing.
        /// </summary>
        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            if (undoBitmap != null)
            {
                currBitmap = undoBitmap;
                undoBitmap = null;
                image.Source = currBitmap;
                RaiseProcessedEvent(currBitmap);
            }
        }

        private void OnProcessClicked(object sender, RoutedEventArgs e)
        {
            ShowProcessChooser();
        }

        /// <summary>
        /// Callback for the picker dialog. Both paths clear the shared picker reference so that a
        /// new picker can be shown.
        /// </summary>
        public void OnEnhanceMethodPicked(DialogUtils dialogUtility)
        {
            // The back result closes the picker without changing the bitmap.
            if (dialogUtility.DialogResult == "_BACK_")
            {
                enhancePickerForm = null;
                return;
            }

            EnhanceMethodPicker emPicker = dialogUtility.Dialog as EnhanceMethodPicker;
            int enhanceFunc = emPicker.GetSelectedImageIndex();

            // Keep the unmodified bitmap for undo before replacing it.
            undoBitmap = currBitmap;
            currBitmap = processFunctions[enhanceFunc](currBitmap);
            image.Source = currBitmap;
            RaiseProcessedEvent(currBitmap);

            enhancePickerForm = null;
        }

        private void ShowProcessChooser()
        {
            //create image bitmaps
            WriteableBitmap wbSample = GetSampleBitmap();
            // Each filter runs on the small strip. wbSample itself is not changed, because every
            // filter writes a new bitmap.
            List<Image> imageBitmaps = new List<Image>();
            for (int i = 0; i < processFunctions.Length; i++)
            {
                Image img = new Image();
                img.Source = processFunctions[i](wbSample);
                imageBitmaps.Add(img);
            }

            // The current page is taken from the application frame, and the code requires it to be
            // an EditingPage for the LayoutRoot lookup.
            PhoneApplicationPage handlingPage =
                ((ContentControl)((App)Application.Current).RootFrame).Content as PhoneApplicationPage;

            enhancePickerForm = new EnhanceMethodPicker(handlingPage, ((EditingPage)handlingPage).LayoutRoot,
                new DialogUtils.OnDialogCompletedCallbackType(OnEnhanceMethodPicked));

            for (int i = 0; i < imageBitmaps.Count; i++)
            {
                enhancePickerForm.AddImage(imageBitmaps[i]);
            }

            enhancePickerForm.Show();
        }

        //------ enhancement functions ---------------

        private WriteableBitmap Binarize(WriteableBitmap colorBitmap)
        {
            Stopwatch timer = Stopwatch.StartNew();
            timer.Reset();
            timer.Start();

            // Converts to gray, picks an Otsu threshold, then maps every pixel to opaque black or
            // opaque white.
            WriteableBitmap wbModified = new WriteableBitmap(colorBitmap.PixelWidth, colorBitmap.PixelHeight);

            int[] oldPixels = colorBitmap.Pixels;
            int[] newPixels = wbModified.Pixels;
            int[] histogram = new int[256];


            for (int i = 0; i < 256; i++)
            {
                histogram[i] = 0;
            }

            byte[] rgb = new byte[3];
            for (int pixelIndex = 0; pixelIndex < colorBitmap.PixelHeight * colorBitmap.PixelWidth; pixelIndex++)
            {
                rgb[RED] = (byte)(oldPixels[pixelIndex] >> 16);
                rgb[GREEN] = (byte)(oldPixels[pixelIndex] >> 8);
                rgb[BLUE] = (byte)(oldPixels[pixelIndex]);

                // The weights 76 + 151 + 28 = 255 are divided by a shift of 8, so pure white (255,
                // 255, 255) gives 65025 >> 8 = 254.
                byte grayVal = (byte)((76 * rgb[RED] + 151 * rgb[GREEN] + 28 * rgb[BLUE]) >> 8);

                histogram[grayVal]++;
                // newPixels holds the gray level for now, as an index for the second pass.
                newPixels[pixelIndex] = grayVal;
            }

            int optThreshold = FindOptimalThreshold(histogram);

            // Levels at or below the threshold become opaque black; brighter levels become opaque
            // white (-1).
            int[] grayValToBlackWhite = new int[256];
            for (int i = 0; i < 256; i++)
            {
                if (i <= optThreshold)
                {
                    grayValToBlackWhite[i] = opaque;
                }
                else
                {
                    grayValToBlackWhite[i] = -1;
                }
            }

            for (int pixelIndex = 0; pixelIndex < colorBitmap.PixelHeight * colorBitmap.PixelWidth; pixelIndex++)
            {
                newPixels[pixelIndex] = grayValToBlackWhite[newPixels[pixelIndex]];
            }

            timer.Stop();
            return wbModified;
        }

        private WriteableBitmap ToGrayscale(WriteableBitmap colorBitmap)
        {
            WriteableBitmap wbModified = new WriteableBitmap(colorBitmap.PixelWidth, colorBitmap.PixelHeight);

            int[] oldPixels = colorBitmap.Pixels;
            int[] newPixels = wbModified.Pixels;
            byte[] rgb = new byte[3];

            for (int pixelIndex = 0; pixelIndex < colorBitmap.PixelHeight * colorBitmap.PixelWidth; pixelIndex++)
            {
                rgb[RED] = (byte)(oldPixels[pixelIndex] >> 16);
                rgb[GREEN] = (byte)(oldPixels[pixelIndex] >> 8);
                rgb[BLUE] = (byte)(oldPixels[pixelIndex]);

                int grayVal = (76 * rgb[RED] + 151 * rgb[GREEN] + 28 * rgb[BLUE]) >> 8;
                // The gray level is copied into all three channels, and the source alpha is
                // replaced with 255.
                newPixels[pixelIndex] = grayVal | (grayVal << 8) | (grayVal << 16) | opaque;
            }

            return wbModified;
        }

        /// <summary>
        /// Stretches each colour channel separately, so that its darkest used value becomes 0 and
        /// its brightest becomes 255.
        /// </summary>
        public static WriteableBitmap EnhanceContrast2(WriteableBitmap colorBitmap)
        {
            Tracer.RecordStart("imgenhance_contrast2");
            WriteableBitmap wbModified = new WriteableBitmap(colorBitmap.PixelWidth, colorBitmap.PixelHeight);

            int[] oldPixels = colorBitmap.Pixels;
            int[] newPixels = wbModified.Pixels;

            int[] histogramR = new int[256];
            int[] histogramG = new int[256];
            int[] histogramB = new int[256];

            int pixelCount = colorBitmap.PixelHeight * colorBitmap.PixelWidth;

            int red, green, blue;
            for (int pixelIndex = 0; pixelIndex < pixelCount; pixelIndex++)
            {
                red = (oldPixels[pixelIndex] >> 16) & 0xFF;
                green = (oldPixels[pixelIndex] >> 8) & 0xFF;
                blue = (oldPixels[pixelIndex]) & 0xFF;

                histogramR[red]++;
                histogramG[green]++;
                histogramB[blue]++;
            }

            // Each channel is stretched with its own range.
            byte low = (byte)FindFirstNonZeroValue(histogramR);
            byte high = (byte)FindLastNonZeroValue(histogramR);

            byte lowG = (byte)FindFirstNonZeroValue(histogramG);
            byte highG = (byte)FindLastNonZeroValue(histogramG);

            byte lowB = (byte)FindFirstNonZeroValue(histogramB);
            byte highB = (byte)FindLastNonZeroValue(histogramB);

            int[] rMapping = null;
            // Table entries outside [low, high] are never reached, because the bounds come from
            // this image's own histograms.
            BuildColorContrastEnhancementMapping(low, high, 16, out rMapping);
            int[] gMapping;
            BuildColorContrastEnhancementMapping(lowG, highG, 8, out gMapping);
            int[] bMapping;
            BuildColorContrastEnhancementMapping(lowB, highB, 0, out bMapping);

            for (int pixelIndex = 0; pixelIndex < pixelCount; pixelIndex++)
            {
                red = (oldPixels[pixelIndex] >> 16) & 0xFF;
                green = (oldPixels[pixelIndex] >> 8) & 0xFF;
                blue = (oldPixels[pixelIndex]) & 0xFF;

                // Each table already holds its channel shifted into place with alpha 255, so
                // OR-ing the three lookups gives the final pixel.
                newPixels[pixelIndex] = rMapping[red] | gMapping[green] | bMapping[blue];
            }
            Tracer.RecordEnd("imgenhance_contrast2");
            // With tracing on, the collected report is shown in a message box; the trace is
            // cleared either way.
            if (Tracer.IsTracingOn)
            {
                MessageBox.Show(Tracer.Raport);
            }
            Tracer.Clear();
            return wbModified;
        }

        /// <summary>
        /// Converts to gray with the same weights as ToGrayscale, then stretches the range of gray
        /// levels in use to 0..255.
        /// </summary>
        public static WriteableBitmap ToGrayscaleEnhanceContrast(WriteableBitmap colorBitmap)
        {
            Tracer.RecordStart("imgenhance_graycontrast");
            WriteableBitmap wbModified = new WriteableBitmap(colorBitmap.PixelWidth, colorBitmap.PixelHeight);

            int[] oldPixels = colorBitmap.Pixels;
            int[] newPixels = wbModified.Pixels;

            byte[] grayPixels = new byte[colorBitmap.PixelWidth * colorBitmap.PixelHeight];
            int[] histogram = new int[256];

            //compute gray-level histogram
            int pixelCount = colorBitmap.PixelHeight * colorBitmap.PixelWidth;
            int red, green, blue;
            byte grayVal;
            for (int pixelIndex = 0; pixelIndex < pixelCount; pixelIndex++)
            {
                red = (oldPixels[pixelIndex] >> 16) & 0xFF;
                green = (oldPixels[pixelIndex] >> 8) & 0xFF;
                blue = (oldPixels[pixelIndex]) & 0xFF;

                grayVal = (byte)((76 * red + 151 * green + 28 * blue) >> 8);
                // The gray levels are kept so that the second pass needs only a table lookup.
                grayPixels[pixelIndex] = grayVal;
                histogram[grayVal]++;
            }

            byte low = (byte)FindFirstNonZeroValue(histogram);
            byte high = (byte)FindLastNonZeroValue(histogram);
            // Guards against high ending up below low; an image of one flat colour gives low ==
            // high, and the mapping then leaves that level as it is.
            high = (byte)Math.Max(high, low);
            //build enhancement mapping
            int[] mapping;
            BuildGrayscaleContrastEnhancementMapping(low, high, out mapping);

            for (int pixelIndex = 0; pixelIndex < pixelCount; pixelIndex++)
            {
                newPixels[pixelIndex] = mapping[grayPixels[pixelIndex]];
            }
            Tracer.RecordEnd("imgenhance_graycontrast");
            if (Tracer.IsTracingOn)
            {
                MessageBox.Show(Tracer.Raport);
                Tracer.Clear();
            }
            return wbModified;
        }

        /// <summary>
        /// Brightens each channel by 20 levels, capping at 255.
        /// </summary>
        private WriteableBitmap EnhanceBrightnessPlus(WriteableBitmap colorBitmap)
        {
            return EnhanceBrightness(colorBitmap, 20);
        }

        private WriteableBitmap EnhanceBrightnessMinus(WriteableBitmap colorBitmap)
        {
            return EnhanceBrightness(colorBitmap, -20);
        }

        //brightnessOffset can be [-255, 255]
        private WriteableBitmap EnhanceBrightness(WriteableBitmap colorBitmap, int brightnessOffset)
        {
            WriteableBitmap wbModified = new WriteableBitmap(colorBitmap.PixelWidth, colorBitmap.PixelHeight);

            int[] oldPixels = colorBitmap.Pixels;
            int[] newPixels = wbModified.Pixels;

            // Lookup table. With offset 20, levels 0..235 map to 20..255 and 236..255 keep the
            // preset 255. With -20, levels 20..255 map to 0..235 and 0..19 keep the preset 0.
            int[] values = new int[256];

            //build new value-mapping
            byte minValue = 0;
            if (brightnessOffset > 0)
            {
                minValue = 255; //if value is positive, change mini to 255
            }
            for (int i = 0; i < 256; i++)
            {
                values[i] = minValue;
            }
            int min = 0;
            // These bounds keep i + brightnessOffset inside 0..255.
            int max = 255 - brightnessOffset;
            if (brightnessOffset < 0)
            {
                min = -brightnessOffset;
                max = 255;
            }
            for (int i = min; i <= max; i++)
            {
                values[i] = i + brightnessOffset;
            }

            byte[] rgb = new byte[3];

            for (int pixelIndex = 0; pixelIndex < colorBitmap.PixelHeight * colorBitmap.PixelWidth; pixelIndex++)
            {
                rgb[RED] = (byte)(oldPixels[pixelIndex] >> 16);
                rgb[GREEN] = (byte)(oldPixels[pixelIndex] >> 8);
                rgb[BLUE] = (byte)(oldPixels[pixelIndex]);

                // Source alpha is dropped, and every output pixel is opaque.
                newPixels[pixelIndex] = (values[rgb[RED]] << 16) | (values[rgb[GREEN]] << 8) | (values[rgb[BLUE]]) | opaque;
            }
            return wbModified;
        }

        /// <summary>
        /// Turns every pixel brighter than the Otsu threshold into 0, which is fully transparent
        /// black, and copies the rest unchanged.
        /// </summary>
        public static WriteableBitmap ClearBackground(WriteableBitmap colorBitmap)
        {
            WriteableBitmap wbModified = new WriteableBitmap(colorBitmap.PixelWidth, colorBitmap.PixelHeight);

            int[] oldPixels = colorBitmap.Pixels;
            int[] newPixels = wbModified.Pixels;
            int[] histogram = new int[256];


            for (int i = 0; i < 256; i++)
            {
                histogram[i] = 0;
            }

            byte[] rgb = new byte[3];
            for (int pixelIndex = 0; pixelIndex < colorBitmap.PixelHeight * colorBitmap.PixelWidth; pixelIndex++)
            {
                rgb[RED] = (byte)(oldPixels[pixelIndex] >> 16);
                rgb[GREEN] = (byte)(oldPixels[pixelIndex] >> 8);
                rgb[BLUE] = (byte)(oldPixels[pixelIndex]);

                // These gray weights (30/59/11 percent) differ from the other filters; white still
                // gives 25500 / 100 = 255.
                byte grayVal = (byte)((30 * rgb[RED] + 59 * rgb[GREEN] + 11 * rgb[BLUE]) / 100);

                histogram[grayVal]++;
                newPixels[pixelIndex] = oldPixels[pixelIndex];
            }

            int optThreshold = FindOptimalThreshold(histogram);

            int paperColor = 0;
            for (int pixelIndex = 0; pixelIndex < colorBitmap.PixelHeight * colorBitmap.PixelWidth; pixelIndex++)
            {
                rgb[RED] = (byte)(oldPixels[pixelIndex] >> 16);
                rgb[GREEN] = (byte)(oldPixels[pixelIndex] >> 8);
                rgb[BLUE] = (byte)(oldPixels[pixelIndex]);

                byte grayVal = (byte)((30 * rgb[RED] + 59 * rgb[GREEN] + 11 * rgb[BLUE]) / 100);

                if (grayVal > optThreshold)
                {
                    newPixels[pixelIndex] = paperColor;
                }
            }

            return wbModified;
        }

        //------helper functions----------------
        //using Otsu algorithm
        private static int FindOptimalThreshold(int[] gsHist)
        {
            // Returns the level t that maximises the between-class variance when the histogram is
            // split into levels up to t and levels above t.
            double sum = 0;
            for (int i = 0; i < gsHist.Length; i++)
            {
                sum += gsHist[i];
            }

            double[] p = new double[gsHist.Length];
            for (int i = 0; i < gsHist.Length; i++)
            {
                p[i] = gsHist[i] / sum;
            }

            double mu = 0;
            for (int i = 0; i < gsHist.Length; i++)
            {
                mu += i * p[i];
            }

            double q1 = 0;
            double num = 0;
            double maxSigma2B = 0;
            int thresholdIndex = 0;

            for (int t = 0; t < gsHist.Length; t++)
            {
                q1 += p[t];
                num += t * p[t];
                // q1 is the share of pixels at or below t, and num is their share-weighted level
                // sum. Where q1 is 0 the ratio is 0/0, i.e. NaN, which never wins the comparison.
                // An image with one gray level gets NaN at every t and therefore returns 0.
                double sigma2B = Math.Pow(mu * q1 - num, 2) / (q1 * (1 - q1));
                if (sigma2B > maxSigma2B)
                {
                    maxSigma2B = sigma2B;
                    thresholdIndex = t;
                }
            }

            return thresholdIndex;
        }

        private static int FindFirstNonZeroValue(int[] array)
        {
            int length = array.Length;
            for (int i = 0; i < length; i++)
            {
                if (array[i] != 0)
                {
                    return i;
                }
            }
            // An all-zero histogram gives 0 here.
            return 0;
        }

        private static int FindLastNonZeroValue(int[] array)
        {
            for (int i = array.Length - 1; i >= 0; i--)
            {
                if (array[i] != 0)
                {
                    return i;
                }
            }
            // An all-zero histogram gives 255 here, so an empty image spans the full range.
            return array.Length - 1;
        }

        //mapping - returns mapping bitmap
        private static void BuildGrayscaleContrastEnhancementMapping(int low, int high, out int[] mapping)
        {
            // Example: low 64 and high 192 give ratio 255 / 128 = 1.9921875, so 64 maps to 0, 128
            // to 127 (127.5 truncated) and 192 to 255.
            mapping = new int[256];
            double ratio = 255.0 / (high - low);

            // Levels below low become black and those above high white; each entry is a complete
            // opaque ARGB pixel.
            for (int i = 0; i < low; i++)
            {
                mapping[i] = opaque;
            }

            // A single level (low == high) has no range to stretch and keeps its value.
            double newValue = high > low ? 0 : low;
            int intNewVal = 0;
            // ratio is infinite when low == high, but it is added only after the single entry has
            // been written.
            for (int i = low; i <= high; i++)
            {
                intNewVal = (int)newValue;
                mapping[i] = intNewVal | (intNewVal << 8) | (intNewVal << 16) | opaque;
                newValue += ratio;
            }

            for (int i = high + 1; i < 256; i++)
            {
                mapping[i] = -1;
            }
        }


        //mapping - returns mapping bitmap
        private static void BuildColorContrastEnhancementMapping(int low, int high, int colorOffset, out int[] mapping)
        {
            mapping = new int[256];
            double ratio = 255.0 / (high - low);

            for (int i = 0; i < low; i++)
            {
                mapping[i] = opaque;
            }

            // A single level (low == high) has no range to stretch and keeps its value.
            double newValue = high > low ? 0 : low;
            int intNewVal = 0;
            for (int i = low; i <= high; i++)
            {
                intNewVal = (int)newValue;
                // The stretched value is shifted into its channel (16 for red, 8 for green, 0 for
                // blue) with alpha 255.
                mapping[i] = (intNewVal << colorOffset) | opaque;
                newValue += ratio;
            }

            for (int i = high + 1; i < 256; i++)
            {
                mapping[i] = -1;
            }
        }

        /// <summary>
        /// Static, so every ImageEnhancer shares it. It is non-null from ShowProcessChooser until
        /// OnEnhanceMethodPicked runs, and GetState reports that as 1.
        /// </summary>
        static EnhanceMethodPicker enhancePickerForm = null;
    }
}
