/*
 * Shows help as pivot sections and opens at the index passed in the helpPageIndex query string
 * parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PerfectScan
{
    public partial class HelpPage : PhoneApplicationPage
    {
        public const string helpPageIndexKey = "helpPageIndex";

        public enum SectionEnum
        {
            QuickStart,
            DocumentLibrary,
            DocumentViewer,
            Wizard,
            Email,
            SkyDrive,
            DropBox,
            GDoc,
            Edit,
            Perspective,
            Crop,
            Rotation,
            Enhancement,
            AddText,
            AddSignature,
            Feedback
        };

        public HelpPage()
        {
            InitializeComponent();
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string qsHelpPageIndex = "";
            int helpPageIndex = 0;
            // A missing or non-numeric parameter leaves the index at 0, the first pivot item;
            // helpPageIndex=3 selects the fourth.
            if (this.NavigationContext.QueryString.TryGetValue(helpPageIndexKey, out qsHelpPageIndex))
                int.TryParse(qsHelpPageIndex, out helpPageIndex);

            // The pivot items only exist once the page is loaded, so the selection is applied
            // then, once; coming back keeps the user's own selection.
            if (e.NavigationMode != NavigationMode.Back)
            {
                // Declared before it is assigned so that the lambda can unsubscribe itself on the
                // first Loaded event.
                RoutedEventHandler onLoaded = null;
                onLoaded = (sender, args) =>
                {
                    Loaded -= onLoaded;
                    helpPivot.SelectedIndex = helpPageIndex;
                };
                Loaded += onLoaded;
            }

            // Nothing is kept in page State, so it is emptied on each visit.
            State.Clear();
        }
    }
}
