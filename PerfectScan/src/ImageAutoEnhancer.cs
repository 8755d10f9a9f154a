/*
 * Shows a bitmap on a canvas with three toolbar buttons that choose grayscale document, color
 * document or no enhancement, and previews the choice in a FlippableImage. The mode comes from the
 * caller's saved state, or else from application settings. Each button click recomputes the
 * enhanced bitmap from the untouched original and stores the mode back in settings. GetEnhanced
 * hands out the current result, and Deattach removes the toolbar buttons and the canvas content.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using System.Windows;

namespace PerfectScan
{
    public class ImageAutoEnhancer
    {

        private WriteableBitmap _bitmap;
        private WriteableBitmap _enhancedBitmap;

        private FlippableImage _flipImage;

        private Canvas _canvas;
        private ToolBar _toolBar;

        private Int32 _clipWidth;
        private Int32 _clipHeight;

        private EnhanceMode _mode;
        /// <summary>
        /// The constructor and every click handler share this settings key, so the last chosen mode
        /// is reused the next time no state is passed in.
        /// </summary>
        private static String _lastUsedEnhancementKey = "lastUsedEnhKey";

        public enum EnhanceMode { GS_DOC, COLOR_DOC, NONE};

        /// <summary>
        /// operParams is a value previously returned by GetState. When it is null, the stored mode
        /// is used, or GS_DOC on first use, which is also written to settings.
        /// </summary>
        public ImageAutoEnhancer(Canvas parentCan,
                                 WriteableBitmap bit,
                                 Int32 width,
                                 Int32 height,
                                 ToolBar tBar,
                                 Object operParams) 
        {
            _clipHeight = height;
            _clipWidth = width;

            _canvas = parentCan;
            _toolBar = tBar;

            _bitmap = bit;
            _enhancedBitmap = null;

            // SetupUI must run before RefreshToolBar, because RefreshToolBar addresses the buttons
            // by the indexes 0, 1 and 2 that follow from the order in which SetupUI adds them.
            SetupUI();

            if (operParams == null)
            {
                Object mode = null;
                if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<Object>(_lastUsedEnhancementKey, out mode))
                {
                    // The stored value is unboxed straight to EnhanceMode, so it must have been
                    // saved as that enum.
                    _mode = (EnhanceMode) mode;
                }
                else
                {
                    _mode = EnhanceMode.GS_DOC;
                    IsolatedStorageSettings.ApplicationSettings[_lastUsedEnhancementKey] = _mode;  
                }
                
            }
            else
            {
                _mode = (EnhanceMode)operParams;
            }


            if (_mode == EnhanceMode.GS_DOC)
            {
                _enhancedBitmap = ImageEnhancer.ToGrayscaleEnhanceContrast(_bitmap);
            }
            else if (_mode == EnhanceMode.COLOR_DOC)
            {
                _enhancedBitmap = ImageEnhancer.EnhanceContrast2(_bitmap);
            }

            RefreshToolBar();

            // For NONE no enhanced bitmap exists, so the original is shown.
            _flipImage = new FlippableImage(_enhancedBitmap != null ? _enhancedBitmap : _bitmap, width, height);
            _flipImage.EnableInteraction();
            _canvas.Children.Add(_flipImage);

        }

        public Object GetState()
        {
            return _mode;
        }

        public void Deattach()
        {
            // Clears every toolbar button and every canvas child, not only the ones this class
            // added.
            _toolBar.ClearAll();
            _canvas.Children.Clear();
        }

        private void SetupUI()
        {
            _toolBar.AddCaptionedButtonWithDisabled("/icons/gs_doc_selected.png", "/icons/gs_doc.png", "grayscale", OnGrayscaleDocClicked);
            _toolBar.AddCaptionedButtonWithDisabled("/icons/color_doc_selected.png", "/icons/color_doc.png", "color", OnColorDocClick);
            _toolBar.AddCaptionedButtonWithDisabled("/icons/appbar.cancel.rest_selected.png", "/icons/appbar.cancel.rest.png", "no enhance", OnNoEnhanceClick);
        }

        private void RefreshToolBar()
        {
            // Exactly one of the three buttons is enabled, the one for the current mode, and the
            // other two are disabled.
            if (_mode == EnhanceMode.GS_DOC)
            {
                _toolBar.Enable(0);
                _toolBar.Disable(1);
                _toolBar.Disable(2);
            }
            else if (_mode == EnhanceMode.COLOR_DOC)
            {
                _toolBar.Disable(0);
                _toolBar.Enable(1);
                _toolBar.Disable(2);
            }
            else
            {
                _toolBar.Disable(0);
                _toolBar.Disable(1);
                _toolBar.Enable(2);
            }
        }

        private void OnGrayscaleDocClicked(Object sender, RoutedEventArgs e)
        {
            _mode = EnhanceMode.GS_DOC;
            // Enhancing from _bitmap rather than from the previous result keeps repeated clicks
            // from stacking enhancements.
            _enhancedBitmap = ImageEnhancer.ToGrayscaleEnhanceContrast(_bitmap);
            _flipImage.ReplaceImageInline(_enhancedBitmap);
            RefreshToolBar();
            IsolatedStorageSettings.ApplicationSettings[_lastUsedEnhancementKey] = _mode;        
        }

        private void OnColorDocClick(Object sender, RoutedEventArgs e)
        {
            _mode = EnhanceMode.COLOR_DOC;
            _enhancedBitmap = ImageEnhancer.EnhanceContrast2(_bitmap);
            _flipImage.ReplaceImageInline(_enhancedBitmap);
            RefreshToolBar();
            IsolatedStorageSettings.ApplicationSettings[_lastUsedEnhancementKey] = _mode;       
        }

        private void OnNoEnhanceClick(Object sender, RoutedEventArgs e)
        {
            _mode = EnhanceMode.NONE;
            _enhancedBitmap = null;
            _flipImage.ReplaceImageInline(_bitmap);
            RefreshToolBar();
            IsolatedStorageSettings.ApplicationSettings[_lastUsedEnhancementKey] = _mode;     
        }

        public WriteableBitmap GetEnhanced()
        {
            // Falls back to the original when the mode is NONE.
            if (_enhancedBitmap != null)
            {
                return _enhancedBitmap;
            }
            return _bitmap;
        }
    }
}
