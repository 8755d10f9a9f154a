using System;
using System.Windows;
using System.Windows.Media;

namespace PerfectScan
{
    // interface implemented by classes which contain pages in the inner flipper
    public interface IFlipabble
    {
        /// <summary>
        /// Lets the flipper decide whether this page may be flipped to.
        /// </summary>
        bool IsFlippable();
        void DisableInteraction();
        void EnableInteraction();
        void OnFlippedTo();
        void OnFlippedFrom();
    }

    // all rectangular grid-based UI elements should implement this interface to allow client code
    // to add elements and do action on whole toolbars at a time
    public interface ToolBar
    {
        // element addition
        void AddCaptionedButton(String imageUrl, String caption, RoutedEventHandler clickHandler);
        /// <summary>
        /// disabledUrl is the image shown while the button is disabled through Disable.
        /// </summary>
        void AddCaptionedButtonWithDisabled(String imageUrl, String disabledUrl, String caption, RoutedEventHandler clickHandler);
        void AddCaptionedButton(Brush backBrush, String caption, RoutedEventHandler clickHandler);
        
        void AddElement(UIElement elem);
        
        // deletion
        void ClearAll();

        // action
        void Hide();
        void Show();
        void SetVisible(bool isVisible);
        /// <summary>
        /// elemIndex is the position of the element in the order it was added.
        /// </summary>
        void Enable(int elemIndex);
        void Disable(int elemIndex);
    }
}
