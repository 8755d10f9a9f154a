/*
 * Shows one slide at a time by laying the slides side by side in a horizontal StackPanel inside a
 * clipped canvas, then sliding the panel with a TranslateTransform. A flick moves the panel one
 * slide width toward the neighbouring slide. At either end, a flick instead plays a short bounce
 * and returns. currentSlideIndex, currentSlide and panelTranslate.X are kept in step, and
 * inserting or removing at the head shifts both the index and the offset so the visible slide
 * stays put. While an animation runs, the flick handler is unsubscribed and the slide's own
 * interaction is off; the Completed handlers switch both back on, and a finished move also
 * notifies the slide and raises FlippedTo.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public class ContentFlipper : Canvas
    {
        /// <summary>
        /// Every slide is wrapped in a canvas of exactly this size, so the visible slide sits at X
        /// = -currentSlideIndex * slideWidth.
        /// </summary>
        private int slideWidth;
        private int slideHeight;
        private StackPanel stackPanel;
        private TranslateTransform panelTranslate;
        private Storyboard flickStoryBoard;
        private Storyboard borderStoryBoard;
        private FlippableContent currentSlide;
        /// <summary>
        /// Changing this directly, rather than through AddSlide or RemoveSlide, breaks the pairing
        /// between the index and the panel offset that the flick logic relies on.
        /// </summary>
        public int currentSlideIndex;

        public enum CONTENT_POSITION { HEAD, TAIL };
        public enum FLIP_DIRECTION { FORWARD, BACKWARD };
        /// <summary>
        /// Set when a forward or backward move starts, and read once its animation completes so it
        /// can be passed to FlippedTo.
        /// </summary>
        private FLIP_DIRECTION flipDirection;

        public delegate void FlippedToHandler(FLIP_DIRECTION direction);
        public event FlippedToHandler FlippedTo;

        public ContentFlipper(int width, int height, FlippableContent firstSlide)
        {
            slideWidth = width;
            slideHeight = height;
            this.Width = width;
            this.Height = height;
            
            RectangleGeometry rect = new RectangleGeometry();
            rect.Rect = new Rect(0, 0, width, height);
            // Clipping to one slide's size hides the neighbouring slides that the panel lays out
            // beside the current one.
            this.Clip = rect;
            
            stackPanel = new StackPanel();
            stackPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            panelTranslate = new TranslateTransform();
            stackPanel.RenderTransform = panelTranslate;
            // Caching the panel as a bitmap lets the translate animation move a rendered image
            // instead of redrawing every slide each frame.
            stackPanel.CacheMode = new BitmapCache();

            GestureListener gestureListener = GestureService.GetGestureListener(stackPanel);
            // This is the only subscription made at construction; DisableInteraction and
            // EnableInteraction remove it and add it back around each animation.
            gestureListener.Flick += new EventHandler<FlickGestureEventArgs>(OnStackPanelFlicked);

            AddSlide(firstSlide, CONTENT_POSITION.TAIL);            
            this.Children.Add(stackPanel);
            firstSlide.EnableInteraction();            
            currentSlide = firstSlide;
            currentSlideIndex = 0;            
        }

        /// <summary>
        /// Wraps the content in its own clipped canvas of slide size, so content larger than a
        /// slide cannot spill into its neighbours.
        /// </summary>
        public void AddSlide(FlippableContent fc, CONTENT_POSITION cp)
        {
            Canvas cnvs = new Canvas();
            cnvs.Width = slideWidth;
            cnvs.Height = slideHeight;
            RectangleGeometry rect = new RectangleGeometry();
            rect.Rect = new Rect(0, 0, slideWidth, slideHeight);
            cnvs.Clip = rect;
            cnvs.Children.Add(fc);

            if (cp == CONTENT_POSITION.TAIL)
            {
                stackPanel.Children.Add(cnvs);
            }
            else
            {
                // Inserting at the head pushes every slide one place right, so the index and
                // offset move with it and the same slide stays on screen; with 480-wide slides at
                // index 0 and X 0, this gives index 1 and X -480.
                stackPanel.Children.Insert(0, cnvs);
                currentSlideIndex++;
                panelTranslate.X -= slideWidth;
            }
        }

        public void RemoveSlide(CONTENT_POSITION cp)
        {
            if (cp == CONTENT_POSITION.TAIL)
            {
                // RemoveAt on an empty panel throws ArgumentOutOfRangeException, so at least one
                // slide must exist for either branch.
                stackPanel.Children.RemoveAt(stackPanel.Children.Count - 1);
            }
            else
            {
                // Mirrors the head insert: dropping the first slide shifts the rest one place
                // left, so the index and offset are adjusted to keep the same slide visible.
                stackPanel.Children.RemoveAt(0);
                currentSlideIndex--;
                panelTranslate.X += slideWidth;
            }
        }

        public int GetSlidesCount()
        {
            return stackPanel.Children.Count;
        }

        /// <summary>
        /// Ignores the flick unless the current slide allows flipping and the gesture is
        /// horizontal. A negative horizontal velocity (finger moving left) goes forward to the next
        /// slide, and a zero or positive one goes backward.
        /// </summary>
        private void OnStackPanelFlicked(object sender, FlickGestureEventArgs e)
        {
            if (currentSlide.IsFlippable())
            {
                if (e.Direction == System.Windows.Controls.Orientation.Horizontal)
                {
                    double nextPosition = 0;
                    double errorPosition = 0;
                    // -1 means there is no neighbour in the flick's direction, which selects the
                    // bounce branch below.
                    int nextSlideIndex = -1;

                    if (e.HorizontalVelocity < 0)
                    {
                        if (currentSlideIndex < stackPanel.Children.Count - 1)
                        {
                            nextPosition = panelTranslate.X - slideWidth;
                            nextSlideIndex = currentSlideIndex + 1;
                            flipDirection = FLIP_DIRECTION.FORWARD;
                        }
                        else
                        {
                            // At the last slide, a forward flick only nudges the panel 100 pixels
                            // further left before it springs back.
                            errorPosition = panelTranslate.X - 100;
                        }
                    }
                    else
                    {
                        if (currentSlideIndex > 0)
                        {
                            nextPosition = panelTranslate.X + slideWidth;
                            nextSlideIndex = currentSlideIndex - 1;
                            flipDirection = FLIP_DIRECTION.BACKWARD;
                        }
                        else
                        {
                            errorPosition = panelTranslate.X + 100;
                        }
                    }

                    if (nextSlideIndex != -1)
                    {
                        currentSlide.DisableInteraction();
                        currentSlide.OnFlippedFrom();
                        // The index and currentSlide are switched before the animation starts, so
                        // the completion handler acts on the slide being moved to.
                        currentSlideIndex = nextSlideIndex;
                        currentSlide = (FlippableContent)((Canvas)stackPanel.Children[nextSlideIndex]).Children[0];

                        Duration goToDuration = new Duration(TimeSpan.FromSeconds(0.15));

                        DoubleAnimation borderMoveAnimation = new DoubleAnimation();
                        borderMoveAnimation.Duration = goToDuration;
                        borderMoveAnimation.To = nextPosition;

                        flickStoryBoard = new Storyboard();
                        flickStoryBoard.Completed += new EventHandler(OnAnimationCompleted);
                        flickStoryBoard.Duration = goToDuration;
                        flickStoryBoard.Children.Add(borderMoveAnimation);
                        Storyboard.SetTarget(borderMoveAnimation, panelTranslate);
                        Storyboard.SetTargetProperty(borderMoveAnimation, new PropertyPath("(TranslateTransform.X)"));

                        // Unsubscribing the flick handler stops a second flick from starting
                        // another animation before this one completes.
                        DisableInteraction();
                        flickStoryBoard.Begin();
                    }
                    else
                    {
                        currentSlide.DisableInteraction();
                        // currentSlide is re-read from the current index; while the index and the
                        // panel are in step, this is the same slide.
                        currentSlide = (FlippableContent)((Canvas)stackPanel.Children[currentSlideIndex]).Children[0];

                        Duration borderGoToDuration = new Duration(TimeSpan.FromSeconds(0.4));

                        // Two keyframes make the bounce: ease out to the nudged position at 0.2 s,
                        // then ease in back to the starting offset at 0.4 s. For X = -480 at the
                        // last slide, the panel goes to -580 and returns to -480.
                        DoubleAnimationUsingKeyFrames borderMoveAnimation = new DoubleAnimationUsingKeyFrames();
                        borderMoveAnimation.Duration = borderGoToDuration;
                        CubicEase ease1 = new CubicEase();
                        ease1.EasingMode = EasingMode.EaseOut;
                        KeyTime kt1 = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2));
                        EasingDoubleKeyFrame kf1 = new EasingDoubleKeyFrame();
                        kf1.EasingFunction = ease1;
                        kf1.KeyTime = kt1;
                        kf1.Value = errorPosition;
                        CubicEase ease2 = new CubicEase();
                        ease2.EasingMode = EasingMode.EaseIn;
                        KeyTime kt2 = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.4));
                        EasingDoubleKeyFrame kf2 = new EasingDoubleKeyFrame();
                        kf2.EasingFunction = ease2;
                        kf2.KeyTime = kt2;
                        // The starting offset is captured now, before the animation moves the
                        // panel.
                        kf2.Value = panelTranslate.X;
                        borderMoveAnimation.KeyFrames.Add(kf1);
                        borderMoveAnimation.KeyFrames.Add(kf2);

                        borderStoryBoard = new Storyboard();
                        borderStoryBoard.Completed += new EventHandler(OnEndAnimationCompleted);
                        borderStoryBoard.Duration = borderGoToDuration;
                        borderStoryBoard.Children.Add(borderMoveAnimation);
                        Storyboard.SetTarget(borderMoveAnimation, panelTranslate);
                        Storyboard.SetTargetProperty(borderMoveAnimation, new PropertyPath("(TranslateTransform.X)"));

                        DisableInteraction();
                        borderStoryBoard.Begin();
                    }
                }
            }
        }

        private void OnAnimationCompleted(object sender, EventArgs e)
        {
            currentSlide.OnFlippedTo();
            // Raised only after the new slide has been told it is now shown, and before flicking
            // is enabled again.
            FlippedTo(flipDirection);
            currentSlide.EnableInteraction();
            EnableInteraction();
        }

        private void OnEndAnimationCompleted(object sender, EventArgs e)
        {
            currentSlide.EnableInteraction();
            EnableInteraction();
        }

        private void DisableInteraction()
        {
            GestureListener gestureListener = GestureService.GetGestureListener(stackPanel);
            // Removing a newly created delegate works because delegates with the same target and
            // method compare equal, so this removes the subscription added earlier.
            gestureListener.Flick -= new EventHandler<FlickGestureEventArgs>(OnStackPanelFlicked);
        }

        private void EnableInteraction()
        {
            GestureListener gestureListener = GestureService.GetGestureListener(stackPanel);
            // Called only from the two Completed handlers, each after a matching
            // DisableInteraction, so the handler is subscribed once at a time.
            gestureListener.Flick += new EventHandler<FlickGestureEventArgs>(OnStackPanelFlicked);
        }
    }
}
