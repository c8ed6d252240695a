/*
 * Draws a timeline clip as a rectangle plus a drag handle, with horizontal positions scaled from
 * start, length and total time to the control's width. The three time properties are bound to the
 * data object's BeginTime, Duration and ParentDuration. Any change to them, or to the control's
 * size, repositions the shapes. Dragging the handle turns mouse travel into a new duration that is
 * written back to the clip in the DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using telriNor.CharacterAnimation;
namespace telriNor.Controls {
	public sealed partial class StrobeControl : UserControl {
		public StrobeControl() {
			InitializeComponent();
		}

		/// <summary>
		/// The pointer position and clip duration are recorded at mouse down. Each move measures
		/// from them, so changes do not pile up across moves.
		/// </summary>
		private Point lastMouseDown;
		private TimeSpan duration;
		public static readonly DependencyProperty StartProperty = DependencyProperty.Register("InPoint", typeof(TimeSpan), typeof(StrobeControl),
			new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure, FrameworkPropertyChangedCallback));
		public static readonly DependencyProperty LengthProperty = DependencyProperty.Register("OutPoint", typeof(TimeSpan), typeof(StrobeControl),
			new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure, FrameworkPropertyChangedCallback));
		public static readonly DependencyProperty TotalProperty = DependencyProperty.Register("TotalDuration", typeof(TimeSpan), typeof(StrobeControl),
			new FrameworkPropertyMetadata(TimeSpan.FromSeconds(1), FrameworkPropertyMetadataOptions.AffectsParentArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure, FrameworkPropertyChangedCallback));
		public TimeSpan GetStart() {
			return (TimeSpan)GetValue(StartProperty);
		}
		public void SetStart(TimeSpan value) {
			SetValue(StartProperty, value);
		}
		public TimeSpan GetLength() {
			return (TimeSpan)GetValue(LengthProperty);
		}
		public void SetLength(TimeSpan value) {
			SetValue(LengthProperty, value);
		}
		public TimeSpan GetTotal() {
			return (TimeSpan)GetValue(TotalProperty);
		}
		public void SetTotal(TimeSpan value) {
			SetValue(TotalProperty, value);
		}
		/// <summary>
		/// Capture keeps move events flowing to the handle even when the pointer leaves it. The
		/// move handler is attached here and detached on mouse up.
		/// </summary>
		private void handle_MouseDown(object sender, MouseButtonEventArgs e) {
			this.lastMouseDown = Mouse.GetPosition(this);
			this.duration = (DataContext as TimelineClip).Duration;
			this.DragHandle.CaptureMouse();
			this.DragHandle.PreviewMouseMove += handle_PreviewMouseMove;
		}
		private void handle_MouseUp(object sender, MouseButtonEventArgs e) {
			this.DragHandle.ReleaseMouseCapture();
			this.DragHandle.PreviewMouseMove -= this.handle_PreviewMouseMove;
		}
		private void handle_PreviewMouseMove(object sender, MouseEventArgs e) {
			TimeSpan travel = CalcDurationChange();
			TimeSpan newDur = this.duration + travel;
			// The new duration is clamped between zero and the total, so dragging left past the
			// start gives zero rather than a negative span.
			if(newDur.Ticks < 0) { newDur = TimeSpan.Zero; };
			if(newDur > GetTotal()) { newDur = GetTotal(); }
			var d = DataContext as TimelineClip;
			d.Duration = newDur;
		}
		private TimeSpan CalcDurationChange() {
			Point curMousePos = Mouse.GetPosition(this);
			double travel = curMousePos.X - this.lastMouseDown.X;
			// Pixels become seconds in proportion to the width: with a 10 s total and a 200 px
			// width, a 50 px drag gives 2.5 s.
			return TimeSpan.FromSeconds(GetTotal().TotalSeconds * travel / ActualWidth);
		}
		/// <summary>
		/// With a width of 200, a 10 s total, a 2 s start and a 3 s length, the rectangle sits at
		/// 40 px and is 60 px wide, and the handle sits at 100 px, its right end.
		/// </summary>
		private void onPropChanged() {
			double pixelSec = this.ActualWidth * GetStart().TotalSeconds / this.GetTotal().TotalSeconds;
			double len = ActualWidth * GetLength().TotalSeconds / GetTotal().TotalSeconds;
			Canvas.SetLeft(this.StrobeRectangle, pixelSec);
			this.StrobeRectangle.Width = len;
			Canvas.SetLeft(this.DragHandle, pixelSec + len);
		}
		private static void FrameworkPropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
			var overlay = sender as StrobeControl;
			overlay.onPropChanged();
		}
		/// <summary>
		/// Rebinds the three time properties to the object in e.NewValue, replacing any earlier
		/// bindings, so the layout follows the new clip's properties.
		/// </summary>
		private void UpdateControl(object sender, DependencyPropertyChangedEventArgs e) {
			var data = e.NewValue;
			Binding binding;
			binding = new Binding("BeginTime");
			binding.Source = data;
			this.SetBinding(StartProperty, binding);
			binding = new Binding("Duration");
			binding.Source = data;
			this.SetBinding(LengthProperty, binding);
			binding = new Binding("ParentDuration");
			binding.Source = data;
			this.SetBinding(TotalProperty, binding);
		}
		/// <summary>
		/// Positions depend on ActualWidth, so a resize must recompute them.
		/// </summary>
		private void rootUI_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
			onPropChanged();
		}
	}
}
