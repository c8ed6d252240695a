/*
 * Shows an array of values as a small bar chart: one vertical line one unit wide per value at x
 * equal to its index, drawn from 0 up to the value capped at 30. The lines are frozen into a
 * single image set on ChartImage. An empty array gives an empty image.
 */
namespace telriNor.Controls {
    public sealed partial class BarChartControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        public BarChartControl() {
            InitializeComponent();
        }

        public void RenderBars(float[] values) {
            System.Windows.Media.GeometryGroup gg = new System.Windows.Media.GeometryGroup();
            for (int i = 0; i < values.Length; ++i) {
                gg.Children.Add(new System.Windows.Media.LineGeometry(new System.Windows.Point(i, 0), new System.Windows.Point(i, System.Math.Min(values[i], 30))));
            }
            System.Windows.Media.DrawingImage di = new System.Windows.Media.DrawingImage(new System.Windows.Media.GeometryDrawing() { Geometry = gg, Pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.GreenYellow, 1) });
            // Freezing makes the image immutable, so WPF can render it without tracking changes.
            di.Freeze();
            this.ChartImage.Source = di;
        }
    }
}
