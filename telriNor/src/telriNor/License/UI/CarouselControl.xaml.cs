/*
 * Draws a spinning busy indicator and drives it with a timer. Loaded builds a ring of faded
 * segments. Each 100 ms tick turns SpinnerRotation by 20 degrees and raises the frame-advanced
 * handlers. Start and Stop switch the timer, which is created stopped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace telriNor.License.UI
{
    internal sealed partial class CarouselControl : UserControl
    {
        private readonly DispatcherTimer _timer;
        private EventHandler _frameAdvanced;

        public CarouselControl()
        {
            InitializeComponent();
            _timer = new DispatcherTimer(DispatcherPriority.Normal, this.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(0.1)
            };
            _timer.Tick += new EventHandler(_timer_Tick);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs args)
        {
            const int SEGMENT_COUNT = 18;
            const double SEGMENT_WIDTH = 4.0;
            const double SEGMENT_HEIGHT = 20.0;
            for (int y = 0; y < SEGMENT_COUNT; y++)
            {
                Rectangle rectangle = new Rectangle()
                {
                    Width = SEGMENT_WIDTH,
                    Height = SEGMENT_HEIGHT
                };
                Canvas.SetLeft(rectangle, 48.0);
                Canvas.SetTop(rectangle, 70.0);
                Color color = Colors.SteelBlue;
                // Alpha climbs 0, 10 ... 170 over the 18 segments, which gives the trail its fade;
                // the first segment is fully transparent.
                color.A = (byte)(y * 10);
                rectangle.Fill = new SolidColorBrush(color);
                // 360 / 18 is integer division giving 20, so segment y is turned y*20 degrees,
                // from 0 to 340.
                RotateTransform rotateTransform = new RotateTransform((double)(y * (360 / SEGMENT_COUNT)))
                {
                    // Each segment turns around a point 20 units above its top, which places the
                    // segments on a ring around that point even though all of them sit at the same
                    // canvas position.
                    CenterX = SEGMENT_WIDTH / 2.0,
                    CenterY = -20.0
                };
                rotateTransform.Freeze();
                rectangle.RenderTransform = rotateTransform;
                SpinnerCanvas.Children.Add(rectangle);
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // At 20 degrees per 0.1 s tick, one full turn takes 18 ticks, or 1.8 seconds.
            SpinnerRotation.Angle += 360 / 18;
            if (_frameAdvanced != null)
            {
                _frameAdvanced(this, EventArgs.Empty);
            }
        }

        public void Stop()
        {
            _timer.Stop();
            _timer.IsEnabled = false;
        }

        public void Start()
        {
            _timer.IsEnabled = true;
            _timer.Start();
        }

        public void AddFrameAdvanced(EventHandler value)
        {
            _frameAdvanced += value;
        }

        public void RemoveFrameAdvanced(EventHandler value)
        {
            _frameAdvanced -= value;
        }
    }
}
