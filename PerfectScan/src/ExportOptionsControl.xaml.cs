/*
 * Maps export settings between an ExportOptions object and the control's input widgets: UpdateUI
 * pushes values into the lists and radio buttons, and UpdateExportOptions reads them back. Numeric
 * settings snap to the nearest entry of two fixed tables, so any value round-trips as one of three
 * scales and three qualities. Initialize stores the document's byte size and shows an estimated
 * export size in KB, which is recomputed when the size or quality selection changes. Most
 * accessors tolerate missing widgets by returning defaults or doing nothing. Until Initialize
 * runs, the stored size is zero and the estimate reads 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PerfectScan
{
    public partial class ExportOptionsControl : UserControl
    {
        public ExportOptionsControl()
        {
            InitializeComponent();
        }

        public void Initialize(long documentSizeInBytes)
        {
            _documentSizeInBytes = documentSizeInBytes;
            UpdateDocumentSizeEstimate();
        }

        public void UpdateUI(ExportOptions exportOptions)
        {
            // The setters round to the nearest table entry, so a scaling factor of 0.6 becomes 0.5
            // because its distance 0.1 beats 0.15 and 0.4.
            ImageScalingFactor = exportOptions.ImageScalingFactor;
            JpegQuality = exportOptions.JpegQuality;
            IsPdf = exportOptions.IsPdf;
            // Format and Orientation are turned into the enums the radio buttons use, and
            // UpdateExportOptions wraps them back into new objects.
            PageFormat = (PageFormatType)exportOptions.Format;
            PageOrientation = (PageOrientationType)exportOptions.Orientation;
        }

        public void UpdateExportOptions(ExportOptions exportOptions)
        {
            exportOptions.JpegQuality = JpegQuality;
            exportOptions.ImageScalingFactor = ImageScalingFactor;
            // IsPdf has no getter, so the PDF choice is read straight from the radio button's
            // checked state.
            exportOptions.IsPdf = (bool)(pdfRadioButton.IsChecked);
            exportOptions.Orientation = new PageOrientation(PageOrientation);
            exportOptions.Format = new PageFormat(PageFormat);
        }

        // Image Size input control

        double ImageScalingFactor
        {
            // Falls back to full scale before the list exists or while nothing is selected. The
            // selected index must stay within scalingFactors, which the XAML keeps in step with
            // its three items.
            get
            {
                if (imageSizeInputList != null && imageSizeInputList.SelectedIndex >= 0)
                    return scalingFactors[imageSizeInputList.SelectedIndex];

                return 1;
            }
            set
            {
                if (imageSizeInputList != null)
                {
                    // Nearest-match search. Because the comparison is strict, a tie keeps the
                    // earlier (larger) entry. A NaN value never compares smaller, so it selects
                    // index 0.
                    int iSelectedIndex = 0;
                    double distanceMin = Double.MaxValue;
                    for (int i = 0; i < scalingFactors.Length; i++)
                    {
                        double distance = Math.Abs(scalingFactors[i] - value);
                        if (distance < distanceMin)
                        {
                            iSelectedIndex = i;
                            distanceMin = distance;
                        }
                    }
                    imageSizeInputList.SelectedIndex = iSelectedIndex;
                }
            }
        }

        // Image Quality input control

        int JpegQuality
        {
            get
            {
                // Returns 100 when the list is missing, nothing is selected or its index is past
                // the table.
                if (imageQualityInputList != null && imageQualityInputList.SelectedIndex >= 0 && imageQualityInputList.SelectedIndex < qualityCoefficients.Length)
                    return qualityCoefficients[imageQualityInputList.SelectedIndex];

                return 100;
            }
            set
            {
                if (imageQualityInputList != null)
                {
                    // Same nearest-match search as the scaling list. For example, 92 has distances
                    // 8, 7 and 22, so 85 is picked.
                    int iSelectedIndex = 0;
                    int distanceMin = Int32.MaxValue;
                    for (int i = 0; i < qualityCoefficients.Length; i++)
                    {
                        int distance = Math.Abs(qualityCoefficients[i] - value);
                        if (distance < distanceMin)
                        {
                            iSelectedIndex = i;
                            distanceMin = distance;
                        }
                    }
                    imageQualityInputList.SelectedIndex = iSelectedIndex;
                }
            }
        }

        // Document type input control

        bool IsPdf
        {
            set
            {
                // Both buttons are set explicitly so that exactly one of them is checked for the
                // given value.
                if (pdfRadioButton != null)
                    pdfRadioButton.IsChecked = value;
                if (imagesRadioButton != null)
                    imagesRadioButton.IsChecked = !value;
            }
        }

        #region Page Format

        PageFormatType PageFormat
        {
            get
            {
                // Letter is the default both when any button is missing and when none is checked.
                if (letterRadioButton == null || legalRadioButton == null || a4RadioButton == null)
                    return PageFormatType.Letter;
                
                if (letterRadioButton.IsChecked == true)
                    return PageFormatType.Letter;

                if (legalRadioButton.IsChecked == true)
                    return PageFormatType.Legal;

                if (a4RadioButton.IsChecked == true)
                    return PageFormatType.A4;

                return PageFormatType.Letter;
            }
            set 
            {
                if (letterRadioButton == null || legalRadioButton == null || a4RadioButton == null)
                    return;
                
                // All three buttons are cleared first. A value outside the three cases therefore
                // leaves none checked, and the getter then reports Letter.
                letterRadioButton.IsChecked = false;
                legalRadioButton.IsChecked = false;
                a4RadioButton.IsChecked = false;
    
                switch (value)
                {
                    case PageFormatType.Letter:
                        letterRadioButton.IsChecked = true;
                        break;

                    case PageFormatType.Legal:
                        legalRadioButton.IsChecked = true;
                        break;

                    case PageFormatType.A4:
                        a4RadioButton.IsChecked = true;
                        break;

                    default:
                        break;        
                }
            }
        }

        #endregion

        #region Page Orientation

        PageOrientationType PageOrientation
        {
            get
            {
                if (portraitRadioButton == null || landscapeRadioButton == null)
                    return PageOrientationType.Portrait;

                if (portraitRadioButton.IsChecked == true)
                    return PageOrientationType.Portrait;

                if (landscapeRadioButton.IsChecked == true)
                    return PageOrientationType.Landscape;

                return PageOrientationType.Portrait;
            }
            set
            {
                if (portraitRadioButton == null || landscapeRadioButton == null)
                    return;

                // Both buttons are cleared first. A value outside the two cases leaves neither
                // checked, and the getter then reports Portrait.
                portraitRadioButton.IsChecked = false;
                landscapeRadioButton.IsChecked = false;

                switch (value)
                {
                    case PageOrientationType.Portrait:
                        portraitRadioButton.IsChecked = true;
                        break;

                    case PageOrientationType.Landscape:
                        landscapeRadioButton.IsChecked = true;
                        break;

                    default:
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Recomputes the estimate shown to the user whenever a size or quality selection changes.
        /// </summary>
        void OnSizeOrQualityChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDocumentSizeEstimate();
        }

        public long DocumentSizeEstimate
        {
            get
            {
                // Multiplies the stored byte size by the factor Utils.DocumentSizeScaling gives
                // for the current scale and quality. The cast truncates the result toward zero.
                return (long)(_documentSizeInBytes * Utils.DocumentSizeScaling(ImageScalingFactor, JpegQuality));
            }
        }

        public void UpdateDocumentSizeEstimate()
        {
            // Converts bytes to whole KB by truncation. For example, 1,500,000 bytes gives
            // 1464.84, shown as 1464.
            int documentSizeInKBEstimate = (int)((double)DocumentSizeEstimate / 1024);
            if (sizeEstimateText != null)
                sizeEstimateText.Text = documentSizeInKBEstimate.ToString();
        }

        public void SetPdfFocus()
        {
            pdfRadioButton.Focus();
        }

        /// <summary>
        /// Both tables are ordered from largest to smallest, so a tie in the setters picks the
        /// larger setting.
        /// </summary>
        static double[] scalingFactors = new double[] { 1.0, 0.75, 0.5 };
        static int[] qualityCoefficients = new int[] { 100, 85, 70 };

        /// <summary>
        /// Set only by Initialize and zero before it is called.
        /// </summary>
        long _documentSizeInBytes;

    }
}
