using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PerfectScan
{
    public partial class App : Application
    {
        private const string _hasDocumentStateKey = "_hasDocumentStateKey";
        public const string _documentNameStateKey = "docNameToOpen";
        private const string _isUnhandledExceptionThrownStateKey = "_isUnhandledExceptionThrownStateKey";

        private DocumentManager _docManager;
        public bool _isUnhandledExceptionThrown;
        public PhoneApplicationFrame RootFrame { get; private set; }
        public DocumentManager DocumentManager { get { return _docManager; } set { _docManager = value; } }

        public App()
        {
            // Registered before anything else so failures during startup also reach the error
            // page.
            UnhandledException += Application_UnhandledException;
            InitializeComponent();
            InitializePhoneApplication();
            FS.EnsureDocumentsDirectory();
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            DocumentManager = null;
            // A fresh launch cannot resume earlier work, so leftover temporary files are removed.
            PerfectScan.FS.EmptyTempDirectory();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // bring "crashed or not" state to life
            _isUnhandledExceptionThrown = IsUnhandeledExceptionThrownState;

            // recover the document manager
            if (DocumentManager == null && HasDocumentManagerStateKey)
            {
                // Only rebuilt if the process was terminated while suspended; if the manager is
                // still in memory it is reused.
                RecoverDocumentManagerFromState();
            }

            // Cleared after reading so old values cannot be restored again on a later activation.
            PhoneApplicationService.Current.State.Clear();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // Cleared first so keys from an earlier suspension, such as document state, are not
            // left behind when there is no document now.
            PhoneApplicationService.Current.State.Clear();
            IsUnhandeledExceptionThrownState = _isUnhandledExceptionThrown;

            // save the document manager to the state for recovery
            if (DocumentManager != null)
            {
                StoreDocumentManagerInState();
            }
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }

            // CloseAppException is left unhandled, letting the app close; any other error is
            // marked handled and shown on the error page.
            if (e.ExceptionObject as CloseAppException == null)
            {
                this._isUnhandledExceptionThrown = true;

                e.Handled = true;
                // The report text is kept in a static field because the error page reads it in its
                // constructor.
                Error.errorMessage =
                "Date: " + DateTime.Now.ToLongDateString() +
                "\r\nClientId: " + EvvarenServerProperties.ClientId +
                "\r\nClient version: " + EvvarenServerProperties.ClientVersion +
                "\r\nMessage: " + e.ExceptionObject.Message +
                "\r\nData: " + e.ExceptionObject.Data +
                "\r\nStack:\r\n" + e.ExceptionObject.StackTrace;

                RootFrame.Source = new Uri("/Error.xaml", UriKind.Relative);
            }

            // Dropped in every case so a possibly inconsistent document is not saved at
            // suspension.
            DocumentManager = null;
        }

        // whether a document manager state was stored
        private bool HasDocumentManagerStateKey
        {
            get
            {
                if (PhoneApplicationService.Current.State.ContainsKey(_hasDocumentStateKey))
                {
                    // The flag is what marks the three document keys as present; recovery reads
                    // them without checking.
                    return ((bool)(PhoneApplicationService.Current.State[_hasDocumentStateKey]));
                }
                return false;
            }
        }

        private void StoreDocumentManagerInState()
        {
            DocumentManagerState state = DocumentManager.GetTransientState();

            PhoneApplicationService.Current.State[DocumentManagerState.CURRENT_INDEX_KEY] = state.currentIndex;
            PhoneApplicationService.Current.State[DocumentManagerState.DOC_FOLDER_KEY] = state.documentDirName;
            PhoneApplicationService.Current.State[DocumentManagerState.EDITED_IMAGE_FILE_NAME] = state.editiedImageFileName;

            // Written last, so the flag is only set once all three values are stored.
            PhoneApplicationService.Current.State[_hasDocumentStateKey] = true;
        }

        private void RecoverDocumentManagerFromState()
        {
            DocumentManagerState state = new DocumentManagerState();
            state.currentIndex = (int)(PhoneApplicationService.Current.State[DocumentManagerState.CURRENT_INDEX_KEY]);
            state.documentDirName = (string)(PhoneApplicationService.Current.State[DocumentManagerState.DOC_FOLDER_KEY]);
            state.editiedImageFileName = (string)(PhoneApplicationService.Current.State[DocumentManagerState.EDITED_IMAGE_FILE_NAME]);
            DocumentManager = PerfectScan.DocumentManager.Create(state);
        }

        private bool IsUnhandeledExceptionThrownState
        {
            get
            {
                if (PhoneApplicationService.Current.State.ContainsKey(_isUnhandledExceptionThrownStateKey))
                {
                    return ((bool)(PhoneApplicationService.Current.State[_isUnhandledExceptionThrownStateKey]));
                }
                return false;
            }
            set
            {
                PhoneApplicationService.Current.State[_isUnhandledExceptionThrownStateKey] = value;
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // The splash screen stays until the first navigation finishes, then the frame becomes
            // visible.
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Removed so this runs only once.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
