/*
 * Lists scanned documents on the main page and drives the actions taken on them.
 * PopulateDocumentList rebuilds the bound collection from the document directories and then calls
 * FilterDocumentList, which hides non-matching records instead of removing them. The constructor,
 * navigation back to the page, delete and rename all go through this rebuild. Delete and rename
 * act on checked records in two steps: a click handler opens a dialog, and its completion callback
 * does the work. Page State carries the search text across navigation.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace PerfectScan
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Key under which the search text is kept in page State between OnNavigatedFrom and
        /// OnNavigatedTo.
        /// </summary>
        private const string _searchTextBoxTextKey = "mainpage_SearchTextBoxText";
        /// <summary>
        /// Records are cleared and recreated on every rebuild, so checkbox state on them does not
        /// survive PopulateDocumentList.
        /// </summary>
        private ObservableCollection<DocumentDisplayRecord> _documentCollection;

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            // rating menu item for the full version
            if (!TrialManager.IsTrial())
            {
                // The menu item is added only outside the trial, so trial users never see a rating
                // entry.
                ApplicationBarMenuItem menuItem = new ApplicationBarMenuItem();
                menuItem.Text = "Rate this app";
                menuItem.Click += OnRateThisApp;

                ApplicationBar.MenuItems.Add(menuItem);
            }

            // initializing document collection
            this._documentCollection = new ObservableCollection<DocumentDisplayRecord>();
            // DataContext is bound before the first fill, so records added by PopulateDocumentList
            // reach the list through collection change notifications.
            this.DocumentList.DataContext = this._documentCollection;
            this.PopulateDocumentList();

            // document selected = none
            this.DocumentList.SelectedIndex = -1;

            // first start: mark hints as already shown
            if (!IsolatedStorageSettings.ApplicationSettings.Contains("start_v1.1"))
            {
                // On a fresh install both keys are written, so the what's-new message never shows
                // there. Only a settings store that already has start_v1.1 but lacks whats_new_1.6
                // sees it, and only once.
                IsolatedStorageSettings.ApplicationSettings["start_v1.1"] = "y";
                IsolatedStorageSettings.ApplicationSettings["whats_new_1.6"] = "y";
            }
            // else show "what's new"
            else if (!IsolatedStorageSettings.ApplicationSettings.Contains("whats_new_1.6"))
            {
                IsolatedStorageSettings.ApplicationSettings["whats_new_1.6"] = "y";
                // The message box is created only for its effect; no reference is kept.
                new CustomMessageBox(this, this.LayoutRoot, "Perfect Scan 1.6",
                        "Congratulations, yours Perfect Scan has been updated to v1.6!\n\n" +
                        "In this version you get:\n" +
                        "  - Skydrive support\n" +
                        "  - document auto naming\n" +
                        "  - s\n\n" +
                        "Enjoy,\n" +
                        "Brightleaf Studio");
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Saves the search text in page State before leaving, so it can be put back when the
            // user returns.
            this.State[_searchTextBoxTextKey] = this.SearchTextBox.Text;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            (App.Current as App).DocumentManager = null;

            // The list is rebuilt on every visit, so documents created, renamed or deleted on
            // other pages appear here.
            this.PopulateDocumentList();

            // document selected = none
            this.DocumentList.SelectedIndex = -1;

            // restore search box text
            if (this.State.ContainsKey(_searchTextBoxTextKey))
            {
                // PopulateDocumentList above filtered with whatever the box held at that point;
                // restoring the saved text happens afterwards.
                this.SearchTextBox.Text = this.State[_searchTextBoxTextKey] as string;
            }
            // State is cleared after the restore, so a saved value is used at most once.
            this.State.Clear();
        }

        private void OnNewScanClicked(object sender, EventArgs e)
        {
            bool navigate = true;
            // The limit applies only above 20 documents: with 20 the page always navigates, while
            // with 21 it navigates only if IsTrialAndNotification returns false. Because of
            // short-circuiting, that call is made only when the count is over 20.
            if (this._documentCollection.Count > 20 &&
                    TrialManager.IsTrialAndNotification())
            {
                navigate = false;
            }

            if (navigate)
            {
                NavigationService.Navigate(
                        new Uri("/ViewingPage.xaml", UriKind.RelativeOrAbsolute));
            }
        }

        private void OnDocumentSelected(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null after SelectedIndex is reset to -1, so the reset done after
            // each rebuild does not trigger navigation.
            DocumentDisplayRecord drec = (this.DocumentList.SelectedItem as DocumentDisplayRecord);
            if (drec != null)
            {
                // The directory name goes into the query string as is, under docNameToOpen.
                NavigationService.Navigate(
                        new Uri("/ViewingPage.xaml?docNameToOpen=" + drec.DirName, UriKind.RelativeOrAbsolute));
            }
        }

        private void OnSendFeedback(object sender, EventArgs e)
        {
            EmailComposeTask email = new EmailComposeTask();
            email.To = "support@scanapp.example";
            email.Subject = "Perfect Scan feedback";
            email.Show();
        }

        private void OnHelpClicked(object sender, EventArgs e)
        {
            // The enum value is passed as its integer under helpPageIndex.
            this.NavigationService.Navigate(new Uri(
                    "/HelpPage.xaml?helpPageIndex=" + (int)HelpPage.SectionEnum.QuickStart, UriKind.RelativeOrAbsolute));
        }

        private void OnRateThisApp(object sender, EventArgs e)
        {
            MarketplaceReviewTask review = new MarketplaceReviewTask();
            review.Show();
        }

        private void PopulateDocumentList()
        {
            // clear list and fill in again
            _documentCollection.Clear();
            // A directory whose document cannot be loaded still gets a record, named "Corrupted
            // Document", with an empty thumbnail path, the current time and zero size and pages,
            // so that it stays visible and can be deleted.
            foreach (string dirName in FS.GetDocumentsDirNames())
            {
                try
                {
                    ScannedDocument doc = new ScannedDocument(dirName);
                    _documentCollection.Add(new DocumentDisplayRecord(doc.DirName, doc.Name,
                            FS.GetDocumentThumbnailPath(doc.DirName), doc.CreationDateTime,
                            doc.Size, doc.PageCount));
                }
                catch (Exception)
                {
                    _documentCollection.Add(new DocumentDisplayRecord(dirName, "Corrupted Document",
                            "", DateTime.Now, 0, 0));
                }
            }

            // show hint that collection is empty
            this.CollectionEmptyMessage.Visibility =
                    (_documentCollection.Count == 0 ? Visibility.Visible : Visibility.Collapsed);

            // filter
            this.FilterDocumentList(this.SearchTextBox.Text);
        }

        private void OnSearchBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            this.FilterDocumentList(this.SearchTextBox.Text);
        }

        private void OnSearchBoxGotFocus(object sender, RoutedEventArgs e)
        {
            this.OnSearchBoxGotFocusStoryboard.Begin();
        }

        private void OnSearchBoxLostFocus(object sender, RoutedEventArgs e)
        {
            this.OnSearchBoxLostFocusStoryboard.Begin();
        }

        private void FilterDocumentList(string filter)
        {
            foreach (DocumentDisplayRecord drec in this._documentCollection)
            {
                // An empty filter shows everything. Otherwise a record stays visible if the
                // lower-cased filter occurs in its title or in DateTime.ToString() for the current
                // culture; for example, "inv" keeps a document titled "Invoice", and "2" keeps any
                // record whose date text contains a 2.
                if ("" != filter &&
                    !drec.Title.ToLower().Contains(filter.ToLower())
                    && !drec.DateTime.ToString().ToLower().Contains(filter.ToLower()))
                {
                    drec.DocumentVisibility = Visibility.Collapsed;
                }
                else
                {
                    drec.DocumentVisibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Returns the first checked record in collection order, or null when none is checked;
        /// rename relies on this when exactly one record is checked.
        /// </summary>
        private DocumentDisplayRecord FindTopmostCheckedDocument()
        {
            foreach (DocumentDisplayRecord doc in this._documentCollection)
            {
                if (doc.IsSelected == true)
                {
                    // found item index
                    return doc;
                }
            }

            return null;
        }

        private int GetCheckedDocumentsCount()
        {
            int count = 0;
            foreach (DocumentDisplayRecord doc in this._documentCollection)
            {
                if (doc.IsSelected == true)
                {
                    count++;
                }
            }

            return count;
        }

        private void OnDeleteClick(object sender, EventArgs e)
        {
            // The count decides the path: with none checked, an error is shown and no confirmation
            // dialog opens.
            int count = this.GetCheckedDocumentsCount();

            // cancel button handlers
            if (count == 0)
            {
                new CustomMessageBox(this, LayoutRoot, "Error",
                        "You must select document that you want to delete.");
                return;
            }

            // else
            CustomMessageBox msgBox = new CustomMessageBox(this, LayoutRoot, "Delete",
                    "Are you sure that you want to delete selected documents?", new string[] { "Yes", "No" }, 200,
                    OnDeleteWarningDialogCompleted);
        }

        private void OnDeleteWarningDialogCompleted(DialogUtils dialogUtil)
        {
            // reset checkboxes and delete selected after delete is confirmed
            if (dialogUtil.DialogResult == "Yes")
            {
                // Failures are collected instead of stopping the loop, so one undeletable document
                // does not block the rest, and a single error message follows.
                bool isErrorOccured = false;
                foreach (DocumentDisplayRecord doc in this._documentCollection)
                {
                    if (doc.IsSelected == true)
                    {
                        try
                        {
                            FS.DeleteDocument(doc.DirName);
                        }
                        catch (Exception)
                        {
                            // don't interrupt deleting if something goes wrong
                            isErrorOccured = true;
                        }
                    }
                }
                // The rebuild runs after the loop because PopulateDocumentList clears the
                // collection being enumerated, which would throw if it were done inside the loop.
                // It also drops all checkmarks.
                this.PopulateDocumentList();
                if (isErrorOccured)
                {
                    MessageBox.Show("Error occured while deleting document!", "Error",
                            MessageBoxButton.OK);
                }
            }
        }

        private void OnRenameDocumentClik(object sender, EventArgs e)
        {
            // Zero or several checked records give an error; only exactly one opens the rename
            // dialog.
            switch (this.GetCheckedDocumentsCount())
            {
                case 0:
                {
                    new CustomMessageBox(this, LayoutRoot, "Error", "You must select a document that you want to rename.");
                    break;
                }
                case 1:
                {
                    // The current name is prefilled and fully selected, so typing replaces it.
                    DocumentInfo docInfo = new DocumentInfo(this.FindTopmostCheckedDocument().DirName);
                    SaveDocumentDialog renameDialog = new SaveDocumentDialog(this, this.LayoutRoot,
                            OnRenameDocumentCompletedCallback);
                    renameDialog.documentNameTextBox.Text = docInfo.Name;
                    renameDialog.documentNameTextBox.SelectAll();
                    break;
                }
                default:
                {
                    new CustomMessageBox(this, LayoutRoot, "Error", "Can't rename because more that one document is selected.");
                    break;
                }
            }
        }

        public void OnRenameDocumentCompletedCallback(DialogUtils dialogUtility)
        {
            // A result of "SaveDocumentButton" applies the rename; any other result leaves the
            // document untouched and skips the rebuild.
            if (dialogUtility.DialogResult == "SaveDocumentButton")
            {
                SaveDocumentDialog dialog = dialogUtility.Dialog as SaveDocumentDialog;
                try
                {
                    // The checked record is looked up again at callback time. If nothing is
                    // checked by then, the null result throws here, and the catch shows the rename
                    // error.
                    DocumentInfo docInfo = new DocumentInfo(this.FindTopmostCheckedDocument().DirName);
                    docInfo.Name = dialog.documentNameTextBox.Text;
                }
                catch (Exception)
                {
                    MessageBox.Show("Error occured while renaming document!", "Error",
                            MessageBoxButton.OK);
                }
                // The list is rebuilt after both success and failure, so the shown names match
                // storage.
                this.PopulateDocumentList();
            }
        }

        private void OnBackKeyPress(object sender, CancelEventArgs e)
        {
            // When the app's unhandled-exception flag is set, the back key throws
            // CloseAppException out of this handler instead of letting the usual back navigation
            // proceed.
            if ((App.Current as App)._isUnhandledExceptionThrown)
            {
                throw new CloseAppException();
            }
        }
    }
}
