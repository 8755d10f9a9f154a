using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PerfectScan
{
    /// <summary>
    /// Encapsulates the UI and logic to handle a modal dialog box inside of a Silverlight Page.
    /// </summary>
    public class DialogUtils
    {
        /// <summary>
        /// Indicates whether or not the dialog is currently open.
        /// </summary>
        private bool _isDialogActive;

        /// <summary>
        /// Stores the "OK" button for easy possible style overriding.
        /// </summary>
        private UIElement _dialogTerminator;

        /// <summary>
        /// Is set to the name of the button that was clicked to close the dialog.
        /// If the user pressed the hardware back button, then this value is set to "_BACK_".
        /// </summary>
        private string _dialogResult;


        /// <summary>
        /// Defines the required arguements
        /// </summary>
        /// <param name="dialogControl"></param>
        /// <param name="hostPage"></param>
        /// <param name="layoutRoot"></param>
        /// <param name="onDialogCompletedCallback"></param>
        public DialogUtils(UserControl dialogControl, PhoneApplicationPage hostPage, Panel layoutRoot, OnDialogCompletedCallbackType onDialogCompletedCallback)
        {
            // The dialog control, host page and layout root are held for the dialog's lifetime;
            // TurnOn and TurnOff assume all three are non-null.
            _userControl = dialogControl;
            _hostPage = hostPage;
            _layoutRoot = layoutRoot;

            _onDialogCompletedCallback = onDialogCompletedCallback;

            // Show only opens the dialog while this flag is false, so starting closed lets the
            // first Show go through.
            _isDialogActive = false;

            _openDialogStoryboard = null;
            _closeDialogStoryboard = null;

            // Starts empty rather than null so DialogResult comparisons by callers work before the
            // dialog is ever closed.
            _dialogResult = "";
            _dialogTerminator = null;

            // Make sure that we are invisible
            dialogControl.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Finalizer that releases the references to the dialog, the host page and the layout root.
        /// </summary>
        ~DialogUtils()
        {
            _userControl = null;
            _hostPage = null;
            _layoutRoot = null;
        }

        /// <summary>
        /// Trigger that shows the modal message dialog, if it isn't already visible.
        /// </summary>
        public void Show()
        {
            // A second Show while open would add the control to the layout root twice and
            // subscribe the back key handler again, so it is ignored.
            if (!_isDialogActive)
            {
                _isDialogActive = true;
                // TurnOn runs before the opening storyboard so the control is in the visual tree
                // and visible when the animation starts.
                TurnOn();

                if (_openDialogStoryboard != null)
                {
                    _openDialogStoryboard.Begin();
                }
            }
        }

        /// <summary>
        /// Registers a source as a dialog closing button that captures the OriginalSoruce of the event.
        /// Generally used for button controls that use click events.
        /// </summary>
        /// <param name="source">UIElement source to trigger the dialog closing.</param>
        public void RegisterTerminateSource(UIElement source)
        {
            // MouseLeftButtonUp bubbles, so OriginalSource in the handler may be a child of the
            // registered element rather than the element itself.
            source.MouseLeftButtonUp += OnTerminateButtonClicked;
        }
        /// <summary>
        /// Registers a source as a dialog closing button that captures the terminating button itself.
        /// Generally used for button controls that use routed events etc...
        /// </summary>
        /// <param name="source">UIElement source to trigger the dialog closing.</param>
        public void RegisterTerminateSource(Button source)
        {
            // Click is raised by the button itself, so OriginalSource is the button and its Name
            // becomes the dialog result.
            source.Click += OnTerminateButtonClicked;
        }

        /// <summary>
        /// Callback registered for the closing sources.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTerminateButtonClicked(object sender, RoutedEventArgs e)
        {
            // Set the dialog result to be the name of the element that was clicked
            FrameworkElement element = e.OriginalSource as FrameworkElement;
            // The element's Name is the result, so every registered source needs a distinct Name
            // for callers to tell them apart; a nameless element gives an empty result.
            TerminateDialog(element.Name, element);
        }

        /// <summary>
        /// Callback triggered when the OS back button is pressed.
        /// </summary>
        private void OnBackButtonClicked()
        {
            // The back key has no element, so the terminator is null and callers must not cast
            // DialogTerminator without checking.
            TerminateDialog("_BACK_", null);
        }

        /// <summary>
        /// Goes through the proper procedure to close the dialog.
        /// </summary>
        /// <param name="result">The dialog result that is to be returned to the callback.</param>
        /// <param name="terminator">The UIElement that triggered the closing.</param>
        private void TerminateDialog(string result, UIElement terminator)
        {
            // The flag drops before the closing animation finishes, so a Show during that
            // animation would run TurnOn while the control is still in the layout root.
            _isDialogActive = false;
            _dialogResult = result;
            _dialogTerminator = terminator;

            // With a closing storyboard the callback waits for Completed, where TurnOff also runs;
            // without one TurnOff runs here, before the callback.
            if (_closeDialogStoryboard != null)
            {
                _closeDialogStoryboard.Begin();
            }
            else
            {
                TurnOff();
                if (_onDialogCompletedCallback != null)
                {
                    _onDialogCompletedCallback(this);
                }
            }
        }

        /// <summary>
        /// OnCompleted callback for closing Storyboard.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCloseDialogCompleted(object sender, EventArgs e)
        {
            // TurnOff runs before the callback so the page is usable again when the caller reacts,
            // for example by showing another dialog.
            TurnOff();

            // Execute the callback if it isn't null
            if (_onDialogCompletedCallback != null)
            {
                _onDialogCompletedCallback(this);
            }
        }

        /// <summary>
        /// Does the necessary grunt work to display the dialog and spin up hit-test invisibility on the host layoutRoot.
        /// </summary>
        /// <remarks>This is painful but a must, because otherwise any control that is underneath the dialog, even
        /// partially transparent ones, would capture the hit test.</remarks>
        private void TurnOn()
        {
            // Disable the menu and all menu buttons, if any
            if (_hostPage.ApplicationBar != null)
            {
                // The application bar lives outside the layout root, so hit-test blocking does not
                // reach it and it must be disabled separately.
                _hostPage.ApplicationBar.IsMenuEnabled = false;
                foreach (ApplicationBarIconButton button in _hostPage.ApplicationBar.Buttons)
                {
                    button.IsEnabled = false;
                }
            }

            // Only children present before the dialog is added are blocked; the dialog itself,
            // added next, stays hit-testable.
            foreach (UIElement uiElement in _layoutRoot.Children)
            {
                uiElement.IsHitTestVisible = false;
            }
            // Added last so it sits above the existing children in z-order.
            _layoutRoot.Children.Add(_userControl);

            if (_layoutRoot is Grid)
            {
                Grid grid = _layoutRoot as Grid;
                if (grid != null)
                {
                    Grid.SetColumn(_userControl, 0);
                    Grid.SetRow(_userControl, 0);
                    // Spanning every row and column covers the whole grid; a grid with no
                    // definitions still has one implicit row and column, hence the minimum of 1.
                    Grid.SetRowSpan(_userControl, grid.RowDefinitions.Count == 0 ? 1 : grid.RowDefinitions.Count);
                    Grid.SetColumnSpan(_userControl, grid.ColumnDefinitions.Count == 0 ? 1 : grid.ColumnDefinitions.Count);
                }
            }

            _userControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _userControl.VerticalAlignment = System.Windows.VerticalAlignment.Top;

            // Subscribed only while open so the back key navigates normally when no dialog is
            // showing.
            _hostPage.BackKeyPress += OnBackKeyPressed;
            _userControl.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Does the necessary housekeeping to dismiss the dialog and turns off hit-test invisibility on the layoutRoot.
        /// </summary>
        private void TurnOff()
        {
            // Collapsed before removal so the control is hidden again if it is shown later.
            _userControl.Visibility = System.Windows.Visibility.Collapsed;

            // Re-enable the menu and all menu buttons, if any
            // The host page may not have an application bar.
            if (_hostPage.ApplicationBar != null)
            {
                _hostPage.ApplicationBar.IsMenuEnabled = true;
                foreach (ApplicationBarIconButton button in _hostPage.ApplicationBar.Buttons)
                {
                    button.IsEnabled = true;
                }
            }

            // Removed before re-enabling so the loop does not make the dialog itself hit-testable,
            // and so the next TurnOn can add it again.
            _layoutRoot.Children.Remove(_userControl);
            foreach (UIElement uiElement in _layoutRoot.Children)
            {
                uiElement.IsHitTestVisible = true;
            }

            // OnBackKeyPressed already unsubscribes itself; removing a handler that is not
            // attached does nothing, so this is harmless on the back key path.
            _hostPage.BackKeyPress -= OnBackKeyPressed;
        }

        /// <summary>
        /// Callback registered to OnBackKeyPressed event of parent page.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBackKeyPressed(object sender, CancelEventArgs e)
        {
            // Closing and cancellation both happen here, so the first back press only closes the
            // dialog and never leaves the page.
            OnBackButtonClicked();

            // Cancel the host page from going back.
            e.Cancel = true;

            // Unsubscribed at once so a second back press during the closing animation does not
            // terminate the dialog a second time.
            _hostPage.BackKeyPress -= OnBackKeyPressed;
        }

        /// <summary>
        /// Gets the button that was used to dismiss the dialog.  May return <code>null</code>.
        /// </summary>
        public UIElement DialogTerminator
        {
            get { return _dialogTerminator; }
        }


        /// <summary>
        /// Gets the name that holds the result of the dismissed dialog.
        /// </summary>
        public string DialogResult
        {
            // Holds the Name of the clicked element, "_BACK_" for the back key, or an empty string
            // before the first close.
            get { return _dialogResult; }
        }
        /// <summary>
        /// Helper function to return whether or not the close reason was the result of the back button.
        /// </summary>
        public bool IsDialogResultBack
        {
            get { return _dialogResult == "_BACK_"; }
        }


        /// <summary>
        /// Gets access to the dialog object.
        /// </summary>
        public UserControl Dialog
        {
            get { return _userControl; }
        }

        /// <summary>
        /// Sets the Storyboard that is played when the dialog is opened.
        /// </summary>
        public Storyboard OpenDialogStoryboard
        {
            set { _openDialogStoryboard = value; }
        }
        /// <summary>
        /// Sets the Storyboard that is played when the dialog is closed.
        /// </summary>
        public Storyboard CloseDialogStoryboard
        {
            set
            {
                _closeDialogStoryboard = value;
                // Completed is subscribed on every set, so assigning the same storyboard twice
                // makes OnCloseDialogCompleted and the callback run twice per close.
                _closeDialogStoryboard.Completed += OnCloseDialogCompleted;
            }
        }


        /// <summary>
        /// Variable that holds the dialog as part of the visual tree
        /// </summary>
        private UserControl _userControl;

        /// <summary>
        /// Variable that holds the host page being dismissed, used for backkey disambiguation
        /// </summary>
        private PhoneApplicationPage _hostPage;

        /// <summary>
        /// Variable that holds the host layout rootwhich we manipulate to simulate modality
        /// </summary>
        private Panel _layoutRoot;

        /// <summary>
        /// Variable that holds the Storyboard for the opening animation
        /// </summary>
        private Storyboard _openDialogStoryboard;

        /// <summary>
        /// Variable that holds the Storyboard for the closing animation
        /// </summary>
        private Storyboard _closeDialogStoryboard;

        /// <summary>
        /// Delegate that is used to point to the user's callback that is invoked when the dialog is closed.
        /// </summary>
        private OnDialogCompletedCallbackType _onDialogCompletedCallback;
        /// <summary>
        /// Delegate definition for user's callback
        /// </summary>
        /// <param name="dialogObject"></param>
        public delegate void OnDialogCompletedCallbackType(DialogUtils dialogObject);
    }
}
