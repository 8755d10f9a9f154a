/*
 * Drives the export screen, where a scanned document is sent by email or uploaded to DropBox,
 * SkyDrive or Google Docs, chosen by the selected pivot item. Each upload, login or folder
 * creation calls TurnOnSendingInProgress before its asynchronous request and the matching
 * completion handler calls TurnOffSendingInProgress; while it is on, input, app bar and back key
 * are blocked. Settings go to the page State when navigating away and come back on return; they go
 * to ApplicationSettings on send and when export options are confirmed. Provider panels and the
 * app bar menu are rebuilt from each provider's LoggedIn state after every login, logout or
 * navigation.
 */
namespace PerfectScan
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO.IsolatedStorage;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using imagelib;    
    using Microsoft.Phone;
    using fpdf;
    using System.Windows.Resources;

    public partial class ExportDocumentPage : PhoneApplicationPage
    {
        /// <summary>
        /// Image format, orientation, page size, scaling and JPEG quality shared by every export
        /// route; it also feeds the size estimate.
        /// </summary>
        private ExportOptions _exportOptions;

        public ExportDocumentPage()
        {
            // The app bar is captured right after InitializeComponent, before anything else
            // touches it, because OnNavigatedTo reattaches this reference when the page's
            // ApplicationBar has become null.
            this.InitializeComponent();

            _isBackKeyLockEngaged = false;

            _appBar = this.ApplicationBar;

            _emailRequest = new EmailRequest(this,LayoutRoot);
            // The email progress handler also receives status text from the three storage
            // providers below, so all routes report progress in the one SendingEmailProgress text.
            _emailRequest._emailRequestCompleted += new EmailRequest.EmailRequestCompletedEventHandler(EmailRequestCompleted);
            _emailRequest._emailRequestStatusUpdate += new EmailRequest.EmailRequestStatusUpdateEventHandler(EmailRequestStatusUpdate);

            _dropBoxRequest = DropBoxRequest.CreateFromSettings();
            _dropBoxRequest._statusUpdate += new FileSystemAbstraction.StatusUpdate(EmailRequestStatusUpdate);
            _gDocRequest = GDocRequest.CreateFromSettings();
            _gDocRequest._statusUpdate += new FileSystemAbstraction.StatusUpdate(EmailRequestStatusUpdate);

            // A stored Google Docs session is checked against the server at once; if the account
            // query fails, OnAccountCompletedHandler logs out and shows the login panel again.
            if (_gDocRequest.LoggedIn)
            {
                _gDocRequest.GetAccountInfo(new GDocRequest.AccountCompletedHandler(OnAccountCompletedHandler));
            }

            _skyDriveRequest = SkyDriveRequest.Create();
            _skyDriveRequest._statusUpdate += new FileSystemAbstraction.StatusUpdate(EmailRequestStatusUpdate);

            _exportOptions = new ExportOptions();
            _exportOptions.Load(IsolatedStorageSettings.ApplicationSettings);

            // Each file navigation control reports its own folder browsing through the same
            // progress lock used for sending, so browsing also blocks input until it finishes.
            dropboxFileNavigation._activityStarted += new FileSystemNavigationControl.ActivityStartedHandler(TurnOnSendingInProgress);
            dropboxFileNavigation._activityFinished += new FileSystemNavigationControl.ActivityFinishedHandler(TurnOffSendingInProgress);
            dropboxFileNavigation._newFolderRequested +=new FileSystemNavigationControl.NewFolderRequestedHandler(NewDropboxFolderRequested);
            dropboxFileNavigation.ConnectToHostLayout(this,LayoutRoot);

            skydriveFileNavigation._activityStarted += new FileSystemNavigationControl.ActivityStartedHandler(TurnOnSendingInProgress);
            skydriveFileNavigation._activityFinished += new FileSystemNavigationControl.ActivityFinishedHandler(TurnOffSendingInProgress);
            skydriveFileNavigation._newFolderRequested += new FileSystemNavigationControl.NewFolderRequestedHandler(NewSkyDriveFolderRequested);
            skydriveFileNavigation.ConnectToHostLayout(this,LayoutRoot);

            gdocFileNavigation._activityStarted += new FileSystemNavigationControl.ActivityStartedHandler(TurnOnSendingInProgress);
            gdocFileNavigation._activityFinished += new FileSystemNavigationControl.ActivityFinishedHandler(TurnOffSendingInProgress);
            gdocFileNavigation._newFolderRequested += new FileSystemNavigationControl.NewFolderRequestedHandler(NewGDocFolderRequested);
            gdocFileNavigation.ConnectToHostLayout(this, LayoutRoot);

            // Snapshot of the menu items defined in XAML, in their declared order;
            // UpdateApplicationBar re-adds them by index, so at least five items must exist and
            // their order must match the indices it uses.
            menuItems = new ApplicationBarMenuItem[_appBar.MenuItems.Count];
            _appBar.MenuItems.CopyTo(menuItems, 0);
            UpdateApplicationBar();

            // Defaults come first and stored values then overwrite them, so any setting missing
            // from storage keeps its default. Both calls can change the pivot selection, which is
            // why menuItems and the request objects are set up above.
            SetDefaultSendDocumentSettings();
            RetreiveSendDocumentSettings(IsolatedStorageSettings.ApplicationSettings);

            object obj;
            // Only the remembered user names are restored into the login boxes; the type check
            // skips any stored value that is not a string.
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue(_dropBoxUserKey, out obj) && obj is string)
            {
                dropBoxUserTextBox.Text = obj as string;
            }

            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue(_gdocUserKey, out obj) && obj is string)
            {
                gdocUserTextBox.Text = obj as string;
            }
        }

        /// <summary>
        /// Cancelling the back navigation while a transfer or login is running keeps the page, and
        /// the callbacks that will unlock it, alive.
        /// </summary>
        private void OnBackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isBackKeyLockEngaged)
            {
                e.Cancel = true;
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Saved to the page State only, not to ApplicationSettings, so unsent edits survive
            // leaving the page but are lost when the app closes.
            SaveSendDocumentSettings(this.State);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Other way ApplicaitonBar disapears when user exits wihout touching it. Really weird.
            if (this.ApplicationBar == null)
            {
                this.ApplicationBar = _appBar;
            }
            // Values from State, if any, override the ones read in the constructor; the email
            // control is then told to apply its override settings.
            RetreiveSendDocumentSettings(this.State);
            sendEmailControl.SetOverrideSettings();
            UpdateDocumentSizeEstimate();
            // Login state may have changed while away from the page, so all three provider panels
            // and the menu are recomputed.
            UpdateDropBoxPanel();
            UpdateGDocPanel();
            UpdateSkyDrivePanel();
            UpdateApplicationBar();
            
            // I do not want state to stick around 
            this.State.Clear(); 
        }

        private void OnPivotSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateApplicationBar();
        }

        private void OnSendDocument(object sender, EventArgs e)
        {
            // Sending is the point where the current form values become persistent defaults for
            // later sessions.
            SaveSendDocumentSettings(IsolatedStorageSettings.ApplicationSettings);

            // The selected pivot index decides the route; an index outside the four enum values
            // sends nothing.
            switch (ExportMethod)
            {
                case ExportMethodEnum.Email:
                    UploadDocumentToEmail();
                    break;

                case ExportMethodEnum.SkyDrive:
                    UploadDocumentToSkyDrive();
                    break;

                case ExportMethodEnum.DropBox:
                    UploadDocumentToDropBox();
                    break;

                case ExportMethodEnum.GDoc:
                    UploadDocumentToGDoc();
                    break;
           }
        }

        private void UploadDocumentToEmail()
        {
            // Moves focus off the text input boxes before their text is read below.
            exportMethodsPivot.Focus();

            if (!IsEmail(sendEmailControl.recepientInputBox.Text))
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    "Recepient address \"" + sendEmailControl.recepientInputBox.Text + "\" is misformatted. Please correct the address and try again.");
                return;
            }
            
            // Limit is 20 × 1024 × 1024 = 20,971,520 bytes of estimated output; a 30 MB raw
            // document whose scaling factor works out to 0.5 estimates at 15 MB and passes.
            if (DocumentSizeEstimate > 20L * 1024L * 1024L)
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    "Your document exceeds maximum attachment size of 20 Mb. Try to adjust image quality & size to reduce attachment size.");
                return;
            }

            // When the trial check returns true nothing is sent and the progress lock is never
            // turned on.
            if (!TrialManager.IsTrialAndNotification())
            {
                TurnOnSendingInProgress();
                _emailRequest.DocManager = DocumentManager;
                _emailRequest.Recipients = sendEmailControl.recepientInputBox.Text;
                _emailRequest.Sender = sendEmailControl.fromInputBox.Text;
                _emailRequest.Subject = sendEmailControl.subjectInputBox.Text;
                _emailRequest.MessageText = sendEmailControl.messageInputBox.Text;
                // The HTML body is the same plain text as the text body, with no markup added.
                _emailRequest.MessageHtml = sendEmailControl.messageInputBox.Text;

                // PDF export sends one generated PDF; otherwise the images are attached
                // individually (see EmailOperation).
                _emailRequest.RequestType = EmailOperation;
                _emailRequest.Format = _exportOptions.Format.FPDFString;
                _emailRequest.Orientation = _exportOptions.Orientation.FPDFString;
                _emailRequest.ImageScalingFactor = _exportOptions.ImageScalingFactor;
                _emailRequest.ImageQuality = _exportOptions.JpegQuality;
                _emailRequest.PageWidth = _exportOptions.WidthInMillimeters;
                _emailRequest.PageHeight = _exportOptions.HeightInMillimeters;
                _emailRequest.Send();
            }
        }

        private void EmailRequestCompleted(EmailRequest.EmailRequestStatusEnum status)
        {
            // Unlocks the page for every status; only the two failure statuses produce a message,
            // success and any other status close silently.
            TurnOffSendingInProgress();

            switch (status)
            {
                case EmailRequest.EmailRequestStatusEnum.Success:
                    break;

                case EmailRequest.EmailRequestStatusEnum.ConectivityError:

                    new CustomMessageBox(
                        this, this.LayoutRoot,
                        "Error",
                        "Sending document failed! Your phone might be experiencing network connectivity issues.");
                    break;

                case EmailRequest.EmailRequestStatusEnum.ServerError:

                    new CustomMessageBox(
                        this, this.LayoutRoot,
                        "Error",
                        "Sending document failed! Error in communication to mail server.");
                    break;
            }
        }

        /// <summary>
        /// Shared status sink for email and all three storage providers; it only replaces the
        /// progress text, not its visibility.
        /// </summary>
        private void EmailRequestStatusUpdate(String message)
        {
            SendingEmailProgress.Text = message;
        }

        /// <summary>
        /// Each call must be balanced by TurnOffSendingInProgress from the matching completion
        /// callback, otherwise the page stays unresponsive and the back key stays cancelled.
        /// </summary>
        private void TurnOnSendingInProgress()
        {
            SendingEmailProgress.Text = "Sending document";
            SendingEmailProgress.Visibility = Visibility.Visible;
            _appBar.IsMenuEnabled = false;
            foreach (ApplicationBarIconButton button in _appBar.Buttons)
            {
                button.IsEnabled = false;
            }

            // Blocking hit testing on the root stops taps on every control in the page, including
            // pivot switching, during the operation.
            LayoutRoot.IsHitTestVisible = false;

            _isBackKeyLockEngaged = true;
            // Disabling idle detection keeps the phone from locking the screen, and so from
            // suspending the app, mid-transfer.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
        }

        /// <summary>
        /// Unlike TurnOnSendingInProgress, this leaves the progress text as it was; the next call
        /// to TurnOnSendingInProgress resets it.
        /// </summary>
        private void TurnOffSendingInProgress()
        {
            SendingEmailProgress.Visibility = Visibility.Collapsed;
            _appBar.IsMenuEnabled = true;
            foreach (ApplicationBarIconButton button in _appBar.Buttons)
            {
                button.IsEnabled = true;
            }

            LayoutRoot.IsHitTestVisible = true;

            _isBackKeyLockEngaged = false;
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        /// <summary>
        /// Raw document size times the factor Utils derives from image scaling and JPEG quality,
        /// truncated to whole bytes; used for the email size limit.
        /// </summary>
        public Int64 DocumentSizeEstimate
        {
            get 
            {
                return (Int64)(DocumentManager.DocumentSize * Utils.DocumentSizeScaling(_exportOptions.ImageScalingFactor, _exportOptions.JpegQuality));
            }
        }

        /// <summary>
        /// Returns early while the page is still being built or before a document manager exists,
        /// so it can be called from any callback.
        /// </summary>
        public void UpdateDocumentSizeEstimate()
        {
            if (sizeEstimateText == null || DocumentManager == null)
            {
                return;
            }

            Int64 sizeEstimate = (Int64)(DocumentManager.DocumentSize * Utils.DocumentSizeScaling(_exportOptions.ImageScalingFactor, _exportOptions.JpegQuality));

            // Integer division truncates: an estimate of 3,000,000 bytes shows as 2929 KB.
            Int64 kBSizeEstimate = sizeEstimate / 1024L;
            sizeEstimateText.Text = kBSizeEstimate.ToString();
        }

        public static bool IsEmail(string inputEmail)
        {
            if (inputEmail != null)
            {
            	String strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$";
                // The pattern is compiled on every call.
                Regex re = new Regex(strRegex);
                if (re.IsMatch(inputEmail))
                    return (true);
            }
            return (false);
        }

        private void UpdateApplicationBar()
        {
            // Skips the rebuild if the pivot has not been created yet, since ExportMethod reads
            // its selection.
            if (exportMethodsPivot == null)
            {
                return;
            }

            // The menu is rebuilt from scratch on every call: item 0 first, item 4 last, and in
            // between only the logout-style item for the selected provider (1 SkyDrive, 2 DropBox,
            // 3 Google Docs), enabled only when that provider is logged in. Email adds no middle
            // item.
            _appBar.MenuItems.Clear();

            _appBar.MenuItems.Add(menuItems[0]);

            
            switch (ExportMethod)
            {

            case ExportMethodEnum.SkyDrive:
                _appBar.MenuItems.Add(menuItems[1]);
                menuItems[1].IsEnabled = _skyDriveRequest.LoggedIn;
                break;

            case ExportMethodEnum.DropBox:
                _appBar.MenuItems.Add(menuItems[2]);
                menuItems[2].IsEnabled = _dropBoxRequest.LoggedIn;
                break;

            case ExportMethodEnum.GDoc:
                _appBar.MenuItems.Add(menuItems[3]);
                menuItems[3].IsEnabled = _gDocRequest.LoggedIn;
                break;
            }
            
            _appBar.MenuItems.Add(menuItems[4]);
        }

        private void OnSetExportOptions(object sender, EventArgs e)
        {
            // The raw document size is passed so the dialog can work out its own estimates while
            // options change.
            ExportOptionsDialog dialog = new ExportOptionsDialog(
                this,
                LayoutRoot,
                new DialogUtils.OnDialogCompletedCallbackType(OnExportOptionsDialogCompletedCallback),
                DocumentManager.DocumentSize
            );

            // The dialog starts from the current options; they are only written back if the user
            // confirms.
            dialog.exportOptionsControl.UpdateUI(_exportOptions);
        }

        public void OnExportOptionsDialogCompletedCallback(DialogUtils dialogUtility)
        {
            // Any result other than "OkButton" discards the edits, but the size estimate is still
            // refreshed below.
            if (dialogUtility.DialogResult == "OkButton")
            {
                ExportOptionsDialog dialog = (ExportOptionsDialog)dialogUtility.Dialog;
                
                dialog.exportOptionsControl.UpdateExportOptions(_exportOptions);
                // Export options are persisted immediately, unlike the other page settings, which
                // wait for a send.
                _exportOptions.Save(IsolatedStorageSettings.ApplicationSettings);
            }

            UpdateDocumentSizeEstimate();
        }

        public void OnHelpClick(object sender, EventArgs e)
        {
            HelpPage.SectionEnum page;
            switch (ExportMethod)
            {
                case ExportMethodEnum.Email:
                    page = HelpPage.SectionEnum.Email;
                    break;

                case ExportMethodEnum.SkyDrive:
                    page = HelpPage.SectionEnum.SkyDrive;
                    break;

                case ExportMethodEnum.DropBox:
                    page = HelpPage.SectionEnum.DropBox;
                    break;

                case ExportMethodEnum.GDoc:
                    page = HelpPage.SectionEnum.GDoc;
                    break;

                // An out-of-range pivot index falls back to the email help section.
                default:
                    page = HelpPage.SectionEnum.Email;
                    break;
            }

            // The section is passed as its integer enum value in the query string.
            NavigationService.Navigate(new Uri("/HelpPage.xaml?helpPageIndex=" + (int)page, UriKind.Relative));
        }    
        
        private void SetDefaultSendDocumentSettings()
        {
            sendEmailControl.SetDefaults();
            _exportOptions.SetDefaults();
            // Setting this moves the pivot to the first item.
            ExportMethod = ExportMethodEnum.Email;
        }

        /// <summary>
        /// Works on either ApplicationSettings or the page State, since both are string-to-object
        /// dictionaries.
        /// </summary>
        private void RetreiveSendDocumentSettings(IDictionary<String, Object> storage)
        {
            sendEmailControl.LoadFromSettings(storage);
            _exportOptions.Load(storage);

            if (storage.ContainsKey(_exportMethodKey))
            {
                // The value is unboxed directly, so it must have been stored as an
                // ExportMethodEnum, as SaveSendDocumentSettings does.
                ExportMethod = (ExportMethodEnum)storage[_exportMethodKey];
            }
        }

        private void SaveSendDocumentSettings(IDictionary<String, Object> storage)
        {
            sendEmailControl.SaveToSettings(storage);
            _exportOptions.Save(storage);
            storage[_exportMethodKey] = ExportMethod;
        }

        /// <summary>
        /// Picks between one PDF attachment and individual image attachments from the current
        /// export options.
        /// </summary>
        private EmailRequest.RequestTypeEnum EmailOperation
        {
            get 
            {
                if (_exportOptions.IsPdf)
                {
                    return EmailRequest.RequestTypeEnum.EmailPdf;
                }
                else
                {
                    return EmailRequest.RequestTypeEnum.EmailImages;
                }
            }
        }

        private void UpdateDropBoxPanel()
        {
            // Logged out: show the login form and drop the navigation control's link to the
            // provider. Logged in: hide the form and connect the browser, passing whether DropBox
            // is the selected route.
            if (!_dropBoxRequest.LoggedIn)
            {
                dropboxLogin.Visibility = Visibility.Visible;
                dropboxFileNavigation.Visibility = Visibility.Collapsed;
                dropboxFileNavigation.DisconnectFromFileSystem();
            }
            else
            {
                dropboxLogin.Visibility = Visibility.Collapsed;
                dropboxFileNavigation.Visibility = Visibility.Visible;
                dropboxFileNavigation.ConnectToFileSystem(_dropBoxRequest, ExportMethod == ExportMethodEnum.DropBox);
            }
        }

        /// <summary>
        /// The trial check runs before the login check; when not logged in the call silently does
        /// nothing.
        /// </summary>
        private void UploadDocumentToDropBox()
        {
            if (TrialManager.IsTrialAndNotification())
            {
                return;
            }

            if (_dropBoxRequest.LoggedIn)
            {
                TurnOnSendingInProgress();

                // The same parameter type is used for all three storage providers; the target is
                // whatever folder the navigation control is currently showing.
                DropBoxUploadParameters parameters = new DropBoxUploadParameters();
                parameters.DocManager = DocumentManager;
                parameters.UploadDirectory = dropboxFileNavigation.CurrentDirectory;
                parameters.ExportOptions = _exportOptions;

                _dropBoxRequest.UploadDocument(DocumentManager, parameters, new DropBoxRequest.UploadCompletedHandler(OnDropboxUploadFileCompleted));
            }
        }

        private void OnDropBoxLoginCliked(object sender, RoutedEventArgs e)
        {
            string user = dropBoxUserTextBox.Text;
            string pass = dropBoxPassTextBox.Text;

            // The progress lock stays on until OnDropboxLoginCompleted runs.
            TurnOnSendingInProgress();
            _dropBoxRequest.LogIn(user, pass, new DropBoxRequest.LoginCompletedHandler(OnDropboxLoginCompleted));
        }

        private void OnDropboxLoginCompleted(bool result, String message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                // Only the user name is remembered, so the box is pre-filled in later sessions.
                IsolatedStorageSettings.ApplicationSettings[_dropBoxUserKey] = dropBoxUserTextBox.Text;
                UpdateDropBoxPanel();
                UpdateApplicationBar();
            }
            else
            {
                // A failure is only shown while the DropBox pivot is selected; otherwise it is
                // dropped silently.
                if (ExportMethod == ExportMethodEnum.DropBox)
                {
                    new CustomMessageBox(
                        this, this.LayoutRoot,
                        "Error",
                        message);
                }
            }
        }

        private void OnDropboxLogout(object sender, EventArgs e)
        {
            _dropBoxRequest.LogOut();
            // The panel is refreshed, but the menu is only rebuilt on the next pivot change or
            // navigation.
            UpdateDropBoxPanel();
        }

        private void NewDropboxFolderRequested()
        {
            // The dialog reports back through OnDropboxNewFolderNamePicked; the local reference is
            // not used again.
            NewFolderNameDialog dialog = new NewFolderNameDialog(this, LayoutRoot, new DialogUtils.OnDialogCompletedCallbackType(OnDropboxNewFolderNamePicked));
        }

        private void OnDropboxNewFolderNamePicked(DialogUtils dialogUtility)
        {
            // Only the create button proceeds; any other dialog result cancels with no request
            // sent.
            if (dialogUtility.DialogResult == "createFolderButton")
            {
                NewFolderNameDialog dialog = dialogUtility.Dialog as NewFolderNameDialog;
                string folderName = dialog.folderNameTextBox.Text;

                TurnOnSendingInProgress();
                // The new folder is created inside the folder currently shown by the navigation
                // control.
                _dropBoxRequest.CreateFolder(dropboxFileNavigation.CurrentDirectory, folderName, new FileSystemAbstraction.CreateDirectoryCompletedHandler(OnDropboxCreateFolderCompleted));
            }
        }

        private void OnDropboxCreateFolderCompleted(bool result, string message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                // Reloads the current listing so the new folder shows up.
                dropboxFileNavigation.Refresh();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void OnDropboxUploadFileCompleted(bool result, string message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                // Refreshing the listing shows the uploaded file in the current folder.
                dropboxFileNavigation.Refresh();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void UpdateGDocPanel()
        {
            if (!_gDocRequest.LoggedIn)
            {
                gdocLogin.Visibility = Visibility.Visible;
                gdocFileNavigation.Visibility = Visibility.Collapsed;
                gdocFileNavigation.DisconnectFromFileSystem();
            }
            else
            {
                gdocLogin.Visibility = Visibility.Collapsed;
                gdocFileNavigation.Visibility = Visibility.Visible;
                // The second argument is true only when Google Docs is the selected route.
                gdocFileNavigation.ConnectToFileSystem(_gDocRequest, ExportMethod == ExportMethodEnum.GDoc);
            }
        }

        private void UploadDocumentToGDoc()
        {
            if (TrialManager.IsTrialAndNotification())
            {
                return;
            }

            if (_gDocRequest.LoggedIn)
            {
                TurnOnSendingInProgress();

                // Google Docs reuses the DropBox parameter type; only the upload directory comes
                // from the Google Docs navigation control.
                DropBoxUploadParameters parameters = new DropBoxUploadParameters();
                parameters.DocManager = DocumentManager;
                parameters.UploadDirectory = gdocFileNavigation.CurrentDirectory;
                parameters.ExportOptions = _exportOptions;

                _gDocRequest.UploadDocument(DocumentManager, parameters, new GDocRequest.UploadCompletedHandler(OnGDocUploadFileCompleted));
            }
        }

        private void OnGDocLoginCliked(object sender, RoutedEventArgs e)
        {
            string user = gdocUserTextBox.Text;
            string pass = gdocPassTextBox.Text;

            TurnOnSendingInProgress();
            _gDocRequest.LogIn(user, pass, new GDocRequest.LoginCompletedHandler(OnGDocLoginCompleted));
        }

        private void OnGDocLoginCompleted(bool result, String message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                // Remembers the user name, rebuilds the panel and menu, then checks the account; a
                // failed check logs out again in OnAccountCompletedHandler.
                IsolatedStorageSettings.ApplicationSettings[_gdocUserKey] = gdocUserTextBox.Text;
                UpdateGDocPanel();
                UpdateApplicationBar();

                _gDocRequest.GetAccountInfo(new GDocRequest.AccountCompletedHandler(OnAccountCompletedHandler));
            }
            else
            {
                // Unlike DropBox, a failed Google Docs login is reported whatever pivot is
                // selected.
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void OnGoogleDocsLogout(object sender, EventArgs e)
        {
            _gDocRequest.LogOut();
            UpdateGDocPanel();
        }

        /// <summary>
        /// Only a failure while still logged in has an effect: it ends the session, reveals the
        /// login hint message and switches the panel back to the login form. Success does nothing.
        /// </summary>
        private void OnAccountCompletedHandler(bool result, String message)
        {
            if (!result)
            {
                if (_gDocRequest.LoggedIn)
                {
                    _gDocRequest.LogOut();
                    googleLoginMessage.Visibility = Visibility.Visible;
                    UpdateGDocPanel();
                }
            }
        }

        private void NewGDocFolderRequested()
        {
            NewFolderNameDialog dialog = new NewFolderNameDialog(this, LayoutRoot, new DialogUtils.OnDialogCompletedCallbackType(OnGDocNewFolderNamePicked));
        }

        private void OnGDocNewFolderNamePicked(DialogUtils dialogUtility)
        {
            if (dialogUtility.DialogResult == "createFolderButton")
            {
                NewFolderNameDialog dialog = dialogUtility.Dialog as NewFolderNameDialog;
                string folderName = dialog.folderNameTextBox.Text;

                TurnOnSendingInProgress();
                // Created inside the folder currently shown by the Google Docs navigation control.
                _gDocRequest.CreateFolder(gdocFileNavigation.CurrentDirectory, folderName, new FileSystemAbstraction.CreateDirectoryCompletedHandler(OnGDocCreateFolderCompleted));
            }
        }

        private void OnGDocCreateFolderCompleted(bool result, string message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                gdocFileNavigation.Refresh();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void OnGDocUploadFileCompleted(bool result, string message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                // Reloads the folder so the uploaded document appears.
                gdocFileNavigation.Refresh();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void UpdateSkyDrivePanel()
        {
            if (!_skyDriveRequest.LoggedIn)
            {
                skydriveLogin.Visibility = Visibility.Visible;
                skydriveFileNavigation.Visibility = Visibility.Collapsed;
                skydriveFileNavigation.DisconnectFromFileSystem();
            }
            else
            {
                skydriveLogin.Visibility = Visibility.Collapsed;
                skydriveFileNavigation.Visibility = Visibility.Visible;
                // The second argument is true only when SkyDrive is the selected route.
                skydriveFileNavigation.ConnectToFileSystem(_skyDriveRequest, ExportMethod == ExportMethodEnum.SkyDrive);
            }
        }

        private void UploadDocumentToSkyDrive()
        {
            // Same order as the other providers: trial check, then a silent no-op when not logged
            // in.
            if (TrialManager.IsTrialAndNotification())
            {
                return;
            }
            if (_skyDriveRequest.LoggedIn)
            {
                TurnOnSendingInProgress();

                DropBoxUploadParameters parameters = new DropBoxUploadParameters();
                parameters.DocManager = DocumentManager;
                parameters.UploadDirectory = skydriveFileNavigation.CurrentDirectory;
                parameters.ExportOptions = _exportOptions;

                _skyDriveRequest.UploadDocument(DocumentManager, parameters, new SkyDriveRequest.UploadCompletedHandler(OnSkyDriveUploadFileCompleted));
            }
        }

        private void OnSkyDriveUploadFileCompleted(bool result, string message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                skydriveFileNavigation.Refresh();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void OnSkyDriveLoginCliked(object sender, RoutedEventArgs e)
        {
            // SkyDrive login takes no credentials from the page. The lock spans two requests,
            // login then root-folder lookup, and is released in OnSkyDriveGetRootCompleted or on
            // login failure.
            TurnOnSendingInProgress();
            _skyDriveRequest.LogIn(new SkyDriveRequest.LoginCompletedHandler(OnSkyDriveLoginCompleted));
        }

        private void OnSkyDriveLoginCompleted(bool result, String message)
        {
            if (result)
            {
                // The progress lock is deliberately left on here; the root-folder request must
                // finish before the panel can show a browsable folder.
                _skyDriveRequest.GetRootFolder(new SkyDriveRequest.GetRootFolderCompletedHandler(OnSkyDriveGetRootCompleted));
            }
            else
            {
                TurnOffSendingInProgress();
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void OnSkyDriveGetRootCompleted(bool result, String message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                // The panel and menu are only switched to the logged-in view once the root folder
                // is known.
                UpdateSkyDrivePanel();
                UpdateApplicationBar();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        private void OnSkydriveLogout(object sender, EventArgs e)
        {
            _skyDriveRequest.LogOut();
            UpdateSkyDrivePanel();
        }

        private void NewSkyDriveFolderRequested()
        {
            NewFolderNameDialog dialog = new NewFolderNameDialog(this, LayoutRoot, new DialogUtils.OnDialogCompletedCallbackType(OnSkydriveNewFolderNamePicked));
        }

        private void OnSkydriveNewFolderNamePicked(DialogUtils dialogUtility)
        {
            if (dialogUtility.DialogResult == "createFolderButton")
            {
                NewFolderNameDialog dialog = dialogUtility.Dialog as NewFolderNameDialog;
                string folderName = dialog.folderNameTextBox.Text;

                TurnOnSendingInProgress();
                // The folder is created in the directory the SkyDrive navigation control is
                // showing, and the listing is refreshed on success.
                _skyDriveRequest.CreateFolder(skydriveFileNavigation.CurrentDirectory, folderName, new FileSystemAbstraction.CreateDirectoryCompletedHandler(OnSkydriveCreateFolderCompleted));
            }
        }

        private void OnSkydriveCreateFolderCompleted(bool result, string message)
        {
            TurnOffSendingInProgress();

            if (result)
            {
                skydriveFileNavigation.Refresh();
            }
            else
            {
                new CustomMessageBox(
                    this, this.LayoutRoot,
                    "Error",
                    message);
            }
        }

        #region Properties

        /// <summary>
        /// The document being exported lives on the application object, so every route and the size
        /// estimate read the same instance.
        /// </summary>
        private DocumentManager DocumentManager
        {
            get
            {
                PerfectScan.App app = Application.Current as PerfectScan.App;
                return app.DocumentManager;
            }
        }

        /// <summary>
        /// The pivot item order is the enum order, so the XAML pivot must list Email, SkyDrive,
        /// DropBox, Google Docs in that sequence; setting the property changes the visible pivot
        /// item.
        /// </summary>
        private ExportMethodEnum ExportMethod
        {
            get
            {
                return (ExportMethodEnum)exportMethodsPivot.SelectedIndex;
            }
            set
            {
                exportMethodsPivot.SelectedIndex = (int)value;
            }
        }
        #endregion

        #region Constants
        /// <summary>
        /// Key under which the selected route is stored in both ApplicationSettings and page State.
        /// </summary>
        static private String _exportMethodKey = "exportMethodKey";
        /// <summary>
        /// Remembered DropBox user name; the password is never stored by this page.
        /// </summary>
        static private String _dropBoxUserKey = "dropBoxUserKey";
        static private String _gdocUserKey = "gdocUserKey";

        /// <summary>
        /// Values run 0 to 3 (DropBox = 2, GDoc = 3 by implicit numbering) and double as pivot
        /// indices and menuItems positions.
        /// </summary>
        public enum ExportMethodEnum
        {
            Email = 0,
            SkyDrive = 1,
            DropBox,
            GDoc
        };
        #endregion

        #region Variables
        /// <summary>
        /// True between TurnOnSendingInProgress and TurnOffSendingInProgress; OnBackKeyPress
        /// cancels navigation while it is set.
        /// </summary>
        private bool _isBackKeyLockEngaged;
       
        private EmailRequest _emailRequest;
        private DropBoxRequest _dropBoxRequest;
        private GDocRequest _gDocRequest;
        private SkyDriveRequest _skyDriveRequest;

        /// <summary>
        /// Kept apart from this.ApplicationBar so it can be reattached and so the button and menu
        /// updates keep working on the same bar.
        /// </summary>
        private IApplicationBar _appBar;
        /// <summary>
        /// Fixed copy of the XAML menu items, indexed 0 to 4; UpdateApplicationBar picks which of
        /// them are shown.
        /// </summary>
        private ApplicationBarMenuItem[] menuItems;
        #endregion
    }
}
