/*
 * Dialog that hosts an ExportOptionsControl. The constructor hands itself, the host page, the
 * layout root and the completion callback to DialogUtils, attaches the open and close storyboards,
 * registers the OK and Cancel buttons as ways to end the dialog, and shows it.
 */
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PerfectScan
{
    public partial class ExportOptionsDialog : UserControl
    {
        DialogUtils _dialogUtils;

        public ExportOptionsDialog(PhoneApplicationPage hostPage, Panel layoutRoot, DialogUtils.OnDialogCompletedCallbackType onDialogCompleted, long documentSizeInBytes)
        {
            InitializeComponent();

            _dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);

            // Set animation
            _dialogUtils.CloseDialogStoryboard = this.CloseDialogStoryboard;
            _dialogUtils.OpenDialogStoryboard = this.OpenDialogStoryboard;
            _dialogUtils.RegisterTerminateSource(OkButton);
            _dialogUtils.RegisterTerminateSource(CancelButton);

            _dialogUtils.Show();

            // Runs after Show, so the size estimate is filled in once the dialog is already
            // displayed.
            exportOptionsControl.Initialize(documentSizeInBytes);
        }
    }
}
