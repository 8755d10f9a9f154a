/*
 * A search box that wraps a TextBox and shows or hides two decorations, a search icon and a clear
 * icon. It uses the icons' XAML opacities, captured at construction, as their visible levels.
 * While the box has focus both icons are hidden. Out of focus, the search icon shows only when the
 * box is empty and the clear icon only when it holds text. Text and TextChanged pass straight
 * through to the inner box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PerfectScan
{
    public partial class SearchTextBoxControl : UserControl
    {
        public SearchTextBoxControl()
        {
            InitializeComponent();

            _searchOpacity = Search.Opacity;
            _closeOpacity = Close.Opacity;

            GotFocus += new RoutedEventHandler(OnGotFocus);
            LostFocus += new RoutedEventHandler(OnLostFocus);

            SetDecorationsIfOutOfFocus();
        }

        new public event TextChangedEventHandler TextChanged
        {
            add { this.SearchTextBox.TextChanged += value; }
            remove { this.SearchTextBox.TextChanged -= value; }
        }

        new public string Text
        {
            get
            {
                return this.SearchTextBox.Text;
            }
            set
            {
                this.SearchTextBox.Text = value;
                this.SetDecorationsIfOutOfFocus();
            }
        }

        private void OnGotFocus(object sender, RoutedEventArgs e) { SetDecorationsIfInFocus(); }
        private void OnLostFocus(object sender, RoutedEventArgs e) { SetDecorationsIfOutOfFocus(); }

        /// <summary>
        /// Clearing the text brings back the search icon and hides the clear icon.
        /// </summary>
        private void OnDeleteText(object sender, MouseButtonEventArgs e)
        {
            SearchTextBox.Text = "";
            SetDecorationsIfOutOfFocus();
        }

        private void SetDecorationsIfOutOfFocus()
        {
            if (SearchTextBox.Text.Length == 0)
            {
                Search.Opacity = _searchOpacity;
            }
            else
            {
                Search.Opacity = 0;
            }

            if (SearchTextBox.Text.Length > 0)
            {
                Close.Opacity = _closeOpacity;
            }
            else
            {
                Close.Opacity = 0;
            }
        }

        private void SetDecorationsIfInFocus()
        {
            Search.Opacity = 0;
            Close.Opacity = 0;
        }

        /// <summary>
        /// Visible opacity levels read from XAML at construction; changing them in XAML changes the
        /// level shown.
        /// </summary>
        private double _searchOpacity;
        private double _closeOpacity;
    }
}
