/*
 * Builds a toolbar whose buttons sit in a centered horizontal row that can slide down out of view
 * and back. Each button is an icon, either a brush-filled square or an image, above a small
 * caption, inside a fixed-size holder panel. The add methods append one entry to each of two URL
 * lists, so a list index equals a child index, which Enable and Disable depend on. Hide moves the
 * row 80 units down at once, while Show animates it back to 0.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;



namespace PerfectScan
{
    public class PageToolBar : Grid, ToolBar
    {
        /// <summary>
        /// Only currTransform, the row's RenderTransform, is ever moved; showTransform (Y 0) and
        /// hideTransform (Y 80) just hold targets. BitmapCache lets the row be drawn from a cached
        /// bitmap while it moves.
        /// </summary>
        public PageToolBar()
        {
            showTransform = new TranslateTransform();
            hideTransform = new TranslateTransform();
            hideTransform.Y = 80;
            currTransform = new TranslateTransform();
            elementsPanel = new StackPanel();
            elementsPanel.Orientation = Orientation.Horizontal;
            elementsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            elementsPanel.RenderTransform = currTransform;
            elementsPanel.CacheMode = new BitmapCache();
            this.Children.Add(elementsPanel);
            disabledUrls = new List<string>();
            enabledUrls = new List<string>();
        }
    
        /// <summary>
        /// The icon is a 32x32 square filled with backBrush. With no image to swap, null goes into
        /// both URL lists, so Enable and Disable only change this button's opacity.
        /// </summary>
        public void AddCaptionedButton(Brush backBrush, String caption, RoutedEventHandler clickHandler)
        {
            Rectangle imageBack =  new Rectangle();

            imageBack.Width = 32;
            imageBack.Height = 32;
            imageBack.Margin = new Thickness(8); 
            imageBack.Fill = backBrush;

            TextBlock tb = new TextBlock();

            tb.Text = caption;
            tb.FontSize = 12;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.Foreground = Application.Current.Resources["TextBrush"] as System.Windows.Media.Brush;
            StackPanel buttonContainer = new StackPanel();

            buttonContainer.Children.Add(imageBack);
            buttonContainer.Children.Add(tb);
            buttonContainer.Margin = new Thickness(0);

            Button b = new Button();
            b.Content = buttonContainer;
            b.Click += clickHandler;
            b.Height = 90;
            b.Width = 105;
            b.Margin = new Thickness(-10, -10, -10, 0);
            b.Padding = new Thickness(0);
            b.Style = Application.Current.Resources["ThinBorderButton"] as System.Windows.Style;
            b.BorderThickness = new Thickness(0);
            StackPanel sp = new StackPanel();
            sp.Children.Add(b);
            sp.Width = 85;
            sp.Height = 70;
            AddElement(sp);

            AddEnabled(null);
            AddDisabled(null);
        }

            /// <summary>
            /// Adds an image button, then replaces the null disabled entry it just appended, the
            /// last one, so that Disable swaps to disabledUrl instead of dimming.
            /// </summary>
            public void AddCaptionedButtonWithDisabled(String imageUrl, String disabledUrl, String caption, RoutedEventHandler clickHandler)
            {
                AddCaptionedButton(imageUrl, caption, clickHandler);
                disabledUrls[disabledUrls.Count - 1] = disabledUrl;
            }

            /// <summary>
            /// The icon is a 48x48 image loaded from imageUrl, which may be relative or absolute.
            /// imageUrl becomes the enabled entry and the disabled entry is null, so Disable dims
            /// this button to half opacity.
            /// </summary>
            public void AddCaptionedButton(String imageUrl, String caption, RoutedEventHandler clickHandler)
        {
            BitmapImage img = new BitmapImage(new Uri(imageUrl, UriKind.RelativeOrAbsolute));
            
            Image imageCtrl = new Image();
			
			imageCtrl.Source = img;
            imageCtrl.Width = 48;
            imageCtrl.Height = 48;
            TextBlock tb = new TextBlock();

            tb.Text = caption;
            tb.FontSize = 12;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.Foreground = Application.Current.Resources["TextBrush"] as System.Windows.Media.Brush;
            StackPanel buttonContainer = new StackPanel();

            buttonContainer.Children.Add(imageCtrl);
            buttonContainer.Children.Add(tb);
            buttonContainer.Margin = new Thickness(0);

            Button b = new Button();
            b.Content = buttonContainer;
            b.Click += clickHandler;
            b.Height = 90;
            b.Width = 105;
            b.Margin = new Thickness(-10, -10, -10, 0);
            b.Padding = new Thickness(0);
            b.Style = Application.Current.Resources["ThinBorderButton"] as System.Windows.Style;
            b.BorderThickness = new Thickness(0);
            StackPanel sp = new StackPanel();
            sp.Children.Add(b);
            sp.Width = 85;
            sp.Height = 70;
            AddElement(sp);

            AddEnabled(imageUrl);
            AddDisabled(null);
        }

        /// <summary>
        /// Does not touch the URL lists, so an element added only this way has no entries, and from
        /// that element on the list indices no longer match the children.
        /// </summary>
        public void AddElement(UIElement elem)
        {
            elementsPanel.Children.Add(elem);
        }

        /// <summary>
        /// Clears the children and both lists together, so they stay aligned.
        /// </summary>
        public void ClearAll()
        {
            elementsPanel.Children.Clear();
            disabledUrls.Clear();
            enabledUrls.Clear();
        }

        /// <summary>
        /// Jumps without animating. If called while Show is still running, the animation still ends
        /// with Y at 0, since its Completed handler sets that local value.
        /// </summary>
        public void Hide()
        {
            currTransform.Y = hideTransform.Y;
        }

        public void Show()
        {
            Animate(showTransform);
        }

        /// <summary>
        /// Collapsed takes the toolbar out of layout, unlike Hide, which only moves the row.
        /// </summary>
        public void SetVisible(bool isVisible)
        {   
            if (isVisible)
                this.Visibility = System.Windows.Visibility.Visible;
            else
                this.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// elemIndex indexes both enabledUrls and the children; a value out of range makes the List
        /// indexer throw ArgumentOutOfRangeException. A null entry, as for brush buttons, only
        /// restores full opacity.
        /// </summary>
        public void Enable(int elemIndex)
        {
            if (enabledUrls[elemIndex] == null)
            {
                elementsPanel.Children[elemIndex].Opacity = 1;
            }
            else
            {
                // Image buttons are re-sourced, and undimmed in case Disable had no disabled image
                // for them. This relies on the layout built by AddCaptionedButton: holder, then
                // button, then content panel, with the image first.
                elementsPanel.Children[elemIndex].Opacity = 1;
                BitmapImage img = new BitmapImage(new Uri(enabledUrls[elemIndex], UriKind.RelativeOrAbsolute));
                StackPanel sp = elementsPanel.Children[elemIndex] as StackPanel;
                Button b = sp.Children[0] as Button;
                StackPanel buttonContainer = b.Content as StackPanel;
                Image ctrl = buttonContainer.Children[0] as Image;
                ctrl.Source = img;
            }
        }

        /// <summary>
        /// A null disabled entry dims the holder to 0.5; otherwise the image is swapped through the
        /// same path as Enable. After AddCaptionedButton("a.png", ...), Disable sets opacity 0.5
        /// and Enable sets it back to 1 and reloads "a.png".
        /// </summary>
        public void Disable(int elemIndex)
        {
            if (disabledUrls[elemIndex] == null)
            {
                elementsPanel.Children[elemIndex].Opacity = 0.5;
            }
            else
            {
                BitmapImage img = new BitmapImage(new Uri(disabledUrls[elemIndex], UriKind.RelativeOrAbsolute));
                StackPanel sp = elementsPanel.Children[elemIndex] as StackPanel;
                Button b = sp.Children[0] as Button;
                StackPanel buttonContainer = b.Content as StackPanel;
                Image ctrl = buttonContainer.Children[0] as Image;
                ctrl.Source = img;
            }
        }

        private void AddDisabled(String url)
        {
            disabledUrls.Add(url);
        }

        private void AddEnabled(String url)
        {
            enabledUrls.Add(url);
        }

        private void Animate(TranslateTransform newTransfom)
        {
            // Animates currTransform.Y to the target over 0.3 s.
            Duration duration = new Duration(TimeSpan.FromSeconds(0.3));

            // Only To is set, so the animation starts from the current Y, whether the row is
            // hidden at 80 or partway along.
            var animY = new DoubleAnimation();

            animY.Duration = duration;
            animY.To = newTransfom.Y;

            var stb = new Storyboard();

            stb.Duration = duration;
            stb.Children.Add(animY);

            // The target is currTransform, not the passed transform, which only supplies the end
            // value.
            Storyboard.SetTarget(animY, currTransform);
            Storyboard.SetTargetProperty(animY, new PropertyPath("(TranslateTransform.Y)"));
            // Once done, the storyboard is stopped and its end value becomes the local one, so
            // that it no longer holds it over the value Hide sets.
            stb.Completed += delegate(object sender, EventArgs e)
            {
                stb.Stop();
                currTransform.Y = newTransfom.Y;
            };

            stb.Begin();
        }


        private StackPanel elementsPanel;

        /// <summary>
        /// Entry i is the image URL for child i, or null when that child has no image to swap.
        /// </summary>
        private List<String> enabledUrls;
        private List<String> disabledUrls;

        private TranslateTransform showTransform;
        private TranslateTransform hideTransform;
        private TranslateTransform currTransform;


    }
}
