/*
 * Lets the user drag a region along its parent Canvas and resize it from its left or right border.
 * Each mouse-down stores the press point, captures the mouse on the pressed part and subscribes a
 * move handler. The matching mouse-up removes that handler, so moves are tracked only during a
 * drag. Each move clamps the region to the canvas, and resizes keep at least the width of the two
 * borders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telriNor.Controls
{
    /// <summary>
    /// Interaction logic for TimelineRegion.xaml
    /// </summary>
    public sealed partial class TimelineRegion : UserControl
    {
        /// <summary>
        /// Press point relative to the region's own left edge; move handlers subtract it from the
        /// current pointer position.
        /// </summary>
        private Point mouseOffset;
        /// <summary>
        /// Region width at the moment of press; only the right-border resize reads it.
        /// </summary>
        private double ownerWidth;

        public TimelineRegion()
        {
            InitializeComponent();
        }

        void region_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseOffset = Mouse.GetPosition(this);
            ownerWidth = base.ActualWidth;
            region.CaptureMouse();
            region.PreviewMouseMove += region_MouseMove;
        }

        void region_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            region.ReleaseMouseCapture();
            region.PreviewMouseMove -= region_MouseMove;
        }

        /// <summary>
        /// The region follows the pointer, so offsetX is the step since the last move. E.g. Left
        /// 50, pressed at 10, pointer at 25 gives 65; with width 100 on a 300-wide canvas, 250 is
        /// clamped to 200.
        /// </summary>
        void region_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = Mouse.GetPosition(this);
            double offsetX = p.X - mouseOffset.X;
            double offset = Canvas.GetLeft(this) + offsetX;
            if (offset < 0)
                offset = 0;

            Canvas canvas = this.Parent as Canvas;
            if (offset + this.ActualWidth > canvas.ActualWidth)
                offset = canvas.ActualWidth - this.ActualWidth;
            Canvas.SetLeft(this, offset);
        }

        void leftBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseOffset = Mouse.GetPosition(this);
            ownerWidth = base.ActualWidth;
            leftBorder.CaptureMouse();
            leftBorder.PreviewMouseMove += leftBorder_MouseMove;
        }

        void leftBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            leftBorder.ReleaseMouseCapture();
            leftBorder.PreviewMouseMove -= leftBorder_MouseMove;
        }

        void leftBorder_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = Mouse.GetPosition(this);
            double offsetX = p.X - mouseOffset.X;

            double offsetStart = Canvas.GetLeft(this);
            double offsetEnd = offsetStart + this.ActualWidth;
            double newStartOffset = offsetStart + offsetX;
            double maxStart = offsetEnd - leftBorder.ActualWidth - rightBorder.ActualWidth;

            if (newStartOffset < 0)
                newStartOffset = 0;
            if (newStartOffset > maxStart)
                newStartOffset = maxStart;

            Canvas.SetLeft(this, newStartOffset);
            this.Width = offsetEnd - newStartOffset;
            // Makes ActualWidth reflect the new Width now, since the next move event computes
            // offsetEnd from it.
            this.UpdateLayout();
        }

        void rightBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseOffset = Mouse.GetPosition(this);
            ownerWidth = base.ActualWidth;
            rightBorder.CaptureMouse();
            rightBorder.PreviewMouseMove += rightBorder_MouseMove;
        }

        void rightBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            rightBorder.ReleaseMouseCapture();
            rightBorder.PreviewMouseMove -= rightBorder_MouseMove;
        }

        void rightBorder_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = Mouse.GetPosition(this);
            double offsetX = p.X - mouseOffset.X;

            double offsetStart = Canvas.GetLeft(this);
            // The left edge stays put here, so offsetX is the total drag since press and is added
            // to the width at press. E.g. width 100, pressed at 95, pointer at 135 gives width
            // 140.
            double offsetEnd = offsetStart + this.ownerWidth;
            double newEndOffset = offsetEnd + offsetX;

            Canvas canvas = this.Parent as Canvas;
            if (newEndOffset > canvas.ActualWidth)
                newEndOffset = canvas.ActualWidth;

            double minSize = offsetStart + leftBorder.ActualWidth + rightBorder.ActualWidth;
            if (newEndOffset < minSize)
                newEndOffset = minSize;

            this.Width = newEndOffset - offsetStart;
            this.UpdateLayout();
        }
    }
}
