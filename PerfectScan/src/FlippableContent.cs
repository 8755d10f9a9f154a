/*
 * Serves as a base for fixed-size canvas content that takes part in flipping through IFlipabble.
 * The constructor stores the integer size, applies it to Width and Height, and clips drawing to a
 * rectangle of that size so that children cannot paint outside it. Every interaction and flip hook
 * throws in the base class, so a derived class must override each hook that is ever called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PerfectScan
{
    public abstract class FlippableContent : Canvas, IFlipabble
    {
        private int width;
        private int height;

        public FlippableContent(int w, int h)
        {
            this.width = w;
            this.height = h;

            this.Width = width;
            this.Height = height;

            // The clip starts at 0,0 and uses the stored size; for example, w=480 and h=800 give
            // Rect(0,0,480,800), which matches the canvas bounds exactly.
            RectangleGeometry rectGeometry = new RectangleGeometry();
            rectGeometry.Rect = new Rect(0, 0, width, height);
            this.Clip = rectGeometry;
        }

        public int GetWidth()
        {
            return this.width;
        }

        public int GetHeight()
        {
            return this.height;
        }

        // just makes inherited class definitions cleaner
        public virtual bool IsFlippable()
        {
            // Reaching a base version means the derived class left this hook out, and the call
            // fails at run time rather than at compile time.
            throw new NotImplementedException("Should be overriden in derived class");
        }

        public virtual void DisableInteraction()
        {
            throw new NotImplementedException("Should be overriden in derived class");
        }

        public virtual void EnableInteraction()
        {
            throw new NotImplementedException("Should be overriden in derived class");
        }

        public virtual void OnFlippedTo()
        {
            throw new NotImplementedException("Should be overriden in derived class");
        }

        public virtual void OnFlippedFrom()
        {
            throw new NotImplementedException("Should be overriden in derived class");
        }
    }
}
