/*
 * Shows a modal dialog for entering a document name. It opens itself as soon as it is constructed,
 * with the Save and Discard buttons as the two elements that end it. The host reads
 * documentNameTextBox and checks the dialog result in its own completion callback. While the user
 * types, the name is checked for invalid file-name characters, and Save stays disabled with a
 * warning shown until they are removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public partial class SaveDocumentDialog : UserControl
    {
        private DialogUtils _dialogUtils;

        public SaveDocumentDialog(PhoneApplicationPage hostPage, Panel layoutRoot,
                DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            InitializeComponent();

            // create dialog engine
            this._dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);

            // open and close storyboards are here
            this._dialogUtils.CloseDialogStoryboard = this.CloseDialogStoryboard;
            this._dialogUtils.OpenDialogStoryboard = this.OpenDialogStoryboard;
            // Both buttons end the dialog; the host's callback tells them apart by DialogResult.
            this._dialogUtils.RegisterTerminateSource(this.SaveDocumentButton);
            this._dialogUtils.RegisterTerminateSource(this.DiscardDocumentButton);

            this._dialogUtils.Show();
        }

        private void OnOpenAnimationCompleted(object sender, EventArgs e)
        {
            // Focus waits for the open animation to finish, so the keyboard comes up on a text box
            // that is already in place.
            if (this.documentNameTextBox != null)
            {
                this.documentNameTextBox.Focus();
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // These handlers can run before every named element is assigned, so any null field
            // skips the check.
            if (this.documentNameTextBox == null || this.documentNameTextBox.Text == null ||
                    this.BadCharacterNotification == null || this.SaveDocumentButton == null)
            {
                return;
            }

            // A true result disables Save, so the host never receives a name through Save that
            // fails this check.
            if (Utils.CheckFileNameForInvaldCharacters(this.documentNameTextBox.Text))
            {
                this.SaveDocumentButton.IsEnabled = false;
                this.BadCharacterNotification.Visibility = Visibility.Visible;
            }
            else
            {
                this.SaveDocumentButton.IsEnabled = true;
                this.BadCharacterNotification.Visibility = Visibility.Collapsed;
            }
        }
    }
}
