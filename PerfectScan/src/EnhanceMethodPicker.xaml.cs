/*
 * A dialog that lists the given images as choices and reports which one ended it. Showing, closing
 * and tracking the result are delegated to DialogUtils, together with this control's open and
 * close storyboards.
 */
using System.Windows;
using System.Windows.Controls;

namespace PerfectScan
{
    public partial class EnhanceMethodPicker : UserControl
    {
        DialogUtils _dialogUtils;

        public EnhanceMethodPicker(Microsoft.Phone.Controls.PhoneApplicationPage hostPage, Panel layoutRoot, DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            this.InitializeComponent();
            _dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);
            _dialogUtils.CloseDialogStoryboard = CloseDialogStoryboard;
            _dialogUtils.OpenDialogStoryboard = OpenDialogStoryboard;
        }


        public void AddImage(Image image)
        {
            image.Margin = new Thickness(0, 5, 0, 0);
            ImageList.Children.Add(image);
            // Each image is both appended to ImageList and registered with DialogUtils, so its
            // position in ImageList is the index that GetSelectedImageIndex returns for it.
            _dialogUtils.RegisterTerminateSource(image);
        }

        public void Show()
        {
            _dialogUtils.Show();
        }

        public int GetSelectedImageIndex()
        {
            // A "_BACK_" result gives -1. Otherwise IndexOf also yields -1 when the terminator is
            // not one of the added images.
            if(_dialogUtils.DialogResult == "_BACK_")
            {
                return -1;
            }
            return ImageList.Children.IndexOf(_dialogUtils.DialogTerminator);
        }

    }
}
