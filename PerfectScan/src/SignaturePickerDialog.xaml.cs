using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public partial class SignaturePickerDialog : System.Windows.Controls.UserControl
    {
        #region Constructor

        public SignaturePickerDialog(PhoneApplicationPage hostPage, Panel layoutRoot, DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            InitializeComponent();

            _dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);

            // Both storyboards are the XAML resources that rotate the PlaneProjection, 0.3 seconds
            // each way.
            _dialogUtils.CloseDialogStoryboard = CloseDialogStoryboard;
            _dialogUtils.OpenDialogStoryboard = OpenDialogStoryboard;

            // Closing through this button gives the result "DonateSignatureButton", which
            // GetSelectedImage checks by that literal; renaming the button in XAML changes the
            // result.
            _dialogUtils.RegisterTerminateSource(DonateSignatureButton);

            _donateNewSignatureEvent = null;
            _signatureDeletedEvent = null;
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Adds a signature to the list of images.
        /// </summary>
        /// <param name="sign"></param>
        public void AddSignature(Signature sign)
        {
            Image image = sign.SignatureImage;

            SignatureItemControl sig = new SignatureItemControl(sign);
            // The image is placed in the button itself, so GetSelectedImage can read it back from
            // the terminating button's Content.
            sig.Signature.Content = image;

            ImageList.Children.Add(sig);
            // Each signature button closes the dialog; all of them share the XAML name
            // "Signature", so the chosen one is identified by DialogTerminator, not by
            // DialogResult.
            _dialogUtils.RegisterTerminateSource(sig.Signature);

            // register for deletion
            sig.DeleteButton.Click += OnDeleteSignatureButtonClicked;
        }

        /// <summary>
        /// Triggers the display of the dialog.
        /// </summary>
        public void Show()
        {
            _dialogUtils.Show();
        }

        /// <summary>
        /// Returns the image that was selected, or <code>null</code> if the user cancelled or chose to donate a new signature.
        /// </summary>
        /// <returns></returns>
        public Image GetSelectedImage()
        {
            // Check for the quick return values
            if (_dialogUtils.DialogResult == "_BACK_" || _dialogUtils.DialogResult == "DonateSignatureButton")
            {
                return null;
            }

            // Any other result came from a signature button, which was registered through the
            // Button overload, so the terminator is that button.
            Button button = _dialogUtils.DialogTerminator as Button;
            Image image = button.Content as Image;
            return image;
        }

        /// <summary>
        /// clear ui control copies, i.e. unhook images from ui containers, and clear out the container
        /// </summary>
        public void ClearChildren()
        {
            foreach (UIElement child in ImageList.Children)
            {
                SignatureItemControl sc = child as SignatureItemControl;
                if (sc != null)
                {
                    // An element can have only one visual parent, so the image is detached before
                    // the row is dropped, letting the same image be placed in a new button later.
                    sc.Signature.Content = null;
                }
            }
            ImageList.Children.Clear();
        }

        #endregion

        #region Event Handlers

        void OnDeleteSignatureButtonClicked(object sender, RoutedEventArgs e)
        {
            // fish out which one was deleted
            Button deleteButton = e.OriginalSource as Button;
            SignatureItemControl sc = null;
            foreach (UIElement child in ImageList.Children)
            {
                sc = child as SignatureItemControl;
                // Only the rows' delete buttons are hooked to this handler, so a match is expected
                // among the children.
                if (sc.DeleteButton == deleteButton)
                    break;
            }

            // execute user handler for delete
            Signature sig = sc.GetSignature();
            // The row is removed before the handler runs, so the handler sees the list without it.
            ImageList.Children.Remove(sc);
            if (_signatureDeletedEvent != null)
            {
                _signatureDeletedEvent(sig);
            }
        }

        private void OnDonateNewSignatureButtonClicked(object sender, RoutedEventArgs e)
        {
            if (_donateNewSignatureEvent != null)
            {
                _donateNewSignatureEvent();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Event registration
        /// </summary>
        #region DonateNewSignatureEvent
        public delegate void DonateNewSignatureEventHandler();
        public event DonateNewSignatureEventHandler _donateNewSignatureEvent;
        #endregion

        #region SignatureDeletedEvent
        public delegate void SignatureDeletedEventHandler(Signature signature);
        public event SignatureDeletedEventHandler _signatureDeletedEvent;
        #endregion

        #endregion

        private DialogUtils _dialogUtils;
    }
}
