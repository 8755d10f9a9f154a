/*
 * Builds a colour-picking dialog that opens itself as soon as it is constructed. The constructor
 * hands the control, the host page, the layout panel and the completion callback to a DialogUtils
 * instance, supplies the open and close storyboards, registers the twelve elements Color0 through
 * Color11 as terminate sources, and only then calls Show, so that the caller learns the outcome
 * through the callback.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PerfectScan
{
    public partial class ColorPickerForm : UserControl
    {
        /// <summary>
        /// Holds the dialog engine created in the constructor; nothing else in this class touches
        /// it after Show.
        /// </summary>
        private DialogUtils _dialogUtils;

        public ColorPickerForm(PhoneApplicationPage hostPage, Panel layoutRoot,
                DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            InitializeComponent();

            // create dialog engine
            this._dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);

            // open and close storyboards are here
            this._dialogUtils.CloseDialogStoryboard = this.CloseDialogStoryboard;
            this._dialogUtils.OpenDialogStoryboard = this.OpenDialogStoryboard;
            // Each colour element is registered before Show, so any of the twelve can end the
            // dialog from the moment it appears.
            this._dialogUtils.RegisterTerminateSource(this.Color0);
            this._dialogUtils.RegisterTerminateSource(this.Color1);
            this._dialogUtils.RegisterTerminateSource(this.Color2);
            this._dialogUtils.RegisterTerminateSource(this.Color3);
            this._dialogUtils.RegisterTerminateSource(this.Color4);
            this._dialogUtils.RegisterTerminateSource(this.Color5);
            this._dialogUtils.RegisterTerminateSource(this.Color6);
            this._dialogUtils.RegisterTerminateSource(this.Color7);
            this._dialogUtils.RegisterTerminateSource(this.Color8);
            this._dialogUtils.RegisterTerminateSource(this.Color9);
            this._dialogUtils.RegisterTerminateSource(this.Color10);
            this._dialogUtils.RegisterTerminateSource(this.Color11);

            this._dialogUtils.Show();
        }
    }
}
