/*
 * Lets the user photograph a signature and crop or rotate it, and keeps the work in progress
 * across page navigations. A SignatureManager holds the image and the current editing operation,
 * and it is bound to the page's canvas and toolbar. That manager is built either from a camera
 * photo through ImageAcquisitionWrapper or from a snapshot stored in the page's State dictionary
 * when the user last left. UpdateButtons treats application bar buttons from index 1 on as
 * operation buttons and disables the one for the active operation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using PerfectScan;

namespace PerfectScan
{
    public partial class DonateSignaturePage : PhoneApplicationPage
    {
        public DonateSignaturePage()
        {
            InitializeComponent();
            _signatureManager = null;
        }

        /// <summary>
        /// Snapshots an unfinished signature on leaving so that OnNavigatedTo can rebuild it. A
        /// null manager, as set by OnSaveAndExit or OnBack, means nothing is stored.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (_signatureManager != null)
            {
                _signatureManager.SaveTemporary();
                SignatureManagerState state = _signatureManager.GetTransientState();
                SignatureManagerState.StoreSignatureManager(state, State);
            }
        }

        /// <summary>
        /// The order matters: the page first restores from saved state. It then leaves if it was
        /// reached by Back with nothing to edit. Otherwise it starts a camera capture, or disables
        /// the button of the restored operation again.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (_signatureManager == null)
            {
                SignatureManagerState state = SignatureManagerState.RetreiveSignatureManager(State);
                if (state != null)
                {
                    _signatureManager = new SignatureManager(state, signatureManagerCanvas, signatureManagerToolbar);
                }
            }

            if (_signatureManager == null && e.NavigationMode == NavigationMode.Back)
            {
                _signatureManager = null;
                // Coming back with neither a live manager nor a saved snapshot leaves nothing to
                // edit, so navigation continues back past this page.
                NavigationService.GoBack();
                return;
            }

            if (_signatureManager == null)
            {
                ImageAcquisitionWrapper.AcquisitionCompletedHandler acq = new ImageAcquisitionWrapper.AcquisitionCompletedHandler(ImageAcquisitionCompleted);
                ImageAcquisitionWrapper imWrapper = new ImageAcquisitionWrapper(acq, ImageAcquisitionWrapper.ImageSourceEnum.Camera);
                imWrapper.Acquire();
            }
            else if (_signatureManager.HasSignature)
            {
                ApplicationBarIconButton btn = null;
                // Operation values map to buttons one slot further right, because UpdateButtons
                // never touches button 0. For example, an operation whose value is 1 selects
                // button 2.
                int buttonIndex = (int)_signatureManager.Operation;
                btn = (ApplicationBarIconButton)(ApplicationBar.Buttons[buttonIndex + 1]);
                UpdateButtons(btn);
            }

            // Cleared so that a snapshot is used only once; OnNavigatedFrom writes a fresh one on
            // each departure.
            State.Clear();
        }

        private void OnSaveAndExit(object sender, EventArgs e)
        {
            _signatureManager.SaveFinal();
            // Nulled before leaving so that OnNavigatedFrom does not store the finished signature
            // as temporary state.
            _signatureManager = null;
            NavigationService.GoBack();
        }

        private void OnBack(object sender, CancelEventArgs e)
        {
            // Dropping the manager makes OnNavigatedFrom skip saving, so the edit is discarded.
            _signatureManager = null;
        }

        private void OnCropClicked(object sender, EventArgs e)
        {
            signatureManagerToolbar.Hide();
            _signatureManager.SetEditingOperation(SignatureManager.OperationEnum.Crop, null);
            UpdateButtons((ApplicationBarIconButton)sender);
            signatureManagerToolbar.Show();
        }

        private void OnRotateClicked(object sender, EventArgs e)
        {
            signatureManagerToolbar.Hide();
            _signatureManager.SetEditingOperation(SignatureManager.OperationEnum.Rotate, null);
            UpdateButtons((ApplicationBarIconButton)sender);
            signatureManagerToolbar.Show();
        }

        /// <summary>
        /// Enables every button from index 1 on, then disables the given one to mark the active
        /// operation. Passing null leaves them all enabled.
        /// </summary>
        private void UpdateButtons(ApplicationBarIconButton button)
        {
            IList bList = this.ApplicationBar.Buttons;
            for (int i = 1; i < bList.Count; i++)
            {
                ((ApplicationBarIconButton)bList[i]).IsEnabled = true;
            }

            if (button != null)
            {
                button.IsEnabled = false;
            }
        }

        /// <summary>
        /// A null bitmap, as when the capture is cancelled, leaves the manager null. A new
        /// signature always starts in Crop mode.
        /// </summary>
        public void ImageAcquisitionCompleted(WriteableBitmap wBitmap)
        {
            if (wBitmap != null)
            {
                _signatureManager = new SignatureManager(wBitmap, signatureManagerCanvas, signatureManagerToolbar);
                _signatureManager.SetEditingOperation(SignatureManager.OperationEnum.Crop, null);
            }
        }

        private SignatureManager _signatureManager;
    }
}
