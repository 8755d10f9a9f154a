/*
 * Builds a modal message dialog in code. The title and message text are filled from the arguments,
 * and each button label adds one grid column and one styled button of the given width. A
 * DialogUtils helper is created with this control, the host page, the layout root and the
 * completion callback. The helper is then given the control's open and close storyboards and each
 * button through RegisterTerminateSource, and only after that is Show called. Both public
 * constructors route through one private setup method.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public partial class CustomMessageBox : UserControl
    {
        /// <summary>
        /// Width used by the short constructor, which also supplies a single "Ok" label and a null
        /// completion callback.
        /// </summary>
        private const double DEFAULT_BUTTON_WIDTH = 200d;
        private DialogUtils _dialogUtils;

        public CustomMessageBox(PhoneApplicationPage hostPage, Panel layoutRoot, string title, string message, string[] buttons, double buttonsWidth, DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            this.Constructor(hostPage, layoutRoot, title, message, buttons, buttonsWidth, onDialogCompleted);
        }

        public CustomMessageBox(PhoneApplicationPage hostPage, Panel layoutRoot, string title, string message)
        {
            this.Constructor(hostPage, layoutRoot, title, message, new string[] { "Ok" }, DEFAULT_BUTTON_WIDTH, null);
        }

        /// <summary>
        /// Shared body of both constructors. InitializeComponent must come first, because the
        /// storyboards, title, text and Options grid referenced below are created by it.
        /// </summary>
        private void Constructor(PhoneApplicationPage hostPage, Panel layoutRoot, string title, string message, string[] buttons, double buttonsWidth, DialogUtils.OnDialogCompletedCallbackType onDialogCompleted)
        {
            // Required to initialize variables
            InitializeComponent();

            _dialogUtils = new DialogUtils(this, hostPage, layoutRoot, onDialogCompleted);
            _dialogUtils.CloseDialogStoryboard = this.CloseDialogStoryboard;
            _dialogUtils.OpenDialogStoryboard = this.OpenDialogStoryboard;

            this.messageTitle.Text = title;
            this.messageText.Text = message;

            //add buttons
            foreach (string buttonLabel in buttons)
            {
                var cp = new ColumnDefinition();
                this.Options.ColumnDefinitions.Add(cp);

                var button = new Button();
                button.Content = buttonLabel;
                button.Name = buttonLabel;
                button.Width = buttonsWidth;
                button.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["DialogForegroundBrush"];
                button.BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["DialogForegroundBrush"];
                button.Style = (Style)Application.Current.Resources["PhoneButtonBase"];

                this.Options.Children.Add(button);
                // IndexOf finds the column appended just above, so the first button lands in
                // column 0 and the third in column 2.
                Grid.SetColumn(button, this.Options.ColumnDefinitions.IndexOf(cp));

                // Every button is registered here before Show is called at the end of the method.
                _dialogUtils.RegisterTerminateSource(button);
            }

            //show the modal dialog
            _dialogUtils.Show();
        }
    }
}
