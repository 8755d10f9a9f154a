/*
 * A dialog that asks for a new folder name and shows itself as soon as it is constructed.
 * DialogUtils runs the open and close storyboards. It ends the dialog when either the create
 * button or the cancel button is used, and it reports completion through the host's callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public partial class NewFolderNameDialog : UserControl
    {
        private DialogUtils _dialogUtils;

        public NewFolderNameDialog(PhoneApplicationPage hostPage, Panel layoutRoot, DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            InitializeComponent();

            _dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);

            _dialogUtils.CloseDialogStoryboard = CloseDialogStoryboard;
            _dialogUtils.OpenDialogStoryboard = OpenDialogStoryboard;



            _dialogUtils.RegisterTerminateSource(createFolderButton);
            _dialogUtils.RegisterTerminateSource(cancelCreateFolderButton);

            _dialogUtils.Show();
        }

        /// <summary>
        /// Focuses the name box only after the open animation has finished.
        /// </summary>
        private void OnOpenAnimationCompleted(object sender, EventArgs e)
        {
            if (folderNameTextBox != null)
            {
                this.folderNameTextBox.Focus();
            }
        }
    }
}
