/*
 * Shows one hint window at a time beside a HintProvider. The static Current holds the open popup,
 * and Show closes any earlier one first. Show then resolves an Auto placement by comparing free
 * space around the source inside its host window, or the desktop work area if there is none. Next
 * it shows the window transparent, moves it so the chosen appendix points at the source, and
 * restores its opacity. The popup closes on deactivation or on any key, and the Closed handler
 * releases the content and clears Current.
 */
using System;
using System.Windows;

namespace cytaRia.Hint
{
	public partial class HintPopup : Window
	{
		public HintPopup()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Last instance of the hint popup.
		/// </summary>
		static HintPopup Instance;

		/// <summary>
		/// Current instance of the hint popup.
		/// </summary>
		public static HintPopup Current
		{
			get { return Instance; }
			private set { Instance = value; }
		}

		public static HintPopup Show(HintProvider source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			if (Current != null)
				Current.Close();

			// Определяем положение и размер клиентской области
			Rect srcRect = new Rect(source.PointToScreen(new Point(0, 0)), new Size(source.ActualWidth, source.ActualHeight));

			// Определяем ориентацию относительно
			var hintPosition = source.HintPosition;
			if (hintPosition == HintPosition.Auto)
			{
				hintPosition = GetAutoPosition(srcRect, GetWorkRect(source));
			}

			// Отображаем всплывающую подсказку
			var hint = new HintPopup();
			hint.Width = source.HintWidth;
			// Window_Closed clears MainPanel, so the same Hint element can be added again on the
			// next Show.
			if (source.Hint != null) hint.MainPanel.Children.Add(source.Hint);
			var opacity = hint.Opacity;
			// Position needs the window shown and laid out to read ActualHeight and convert screen
			// points, so the window is shown invisibly first and revealed once it is placed.
			hint.Opacity = 0;
			hint.Show();
			hint.Position(srcRect, hintPosition);
			hint.Opacity = opacity;
			Current = hint;
			return hint;
		}

		static HintPosition GetAutoPosition(Rect srcRect, Rect workRect)
		{
			// Определяем доступное пространство - верх/низ и вправо/влево
			var topOrBottom = (workRect.Bottom - srcRect.Bottom) > (srcRect.Top - workRect.Top);
			var rightOrLeft = (workRect.Right - srcRect.Right) > (srcRect.Left - workRect.Left);

			if (topOrBottom)
			{
				return rightOrLeft ? HintPosition.RightBottom : HintPosition.LeftBottom;
			}
			else
			{
				return rightOrLeft ? HintPosition.RightTop : HintPosition.LeftTop;
			}
		}

		static Rect GetWorkRect(DependencyObject source)
		{
			Rect wpfRsultRect;
			// The walk ends at the topmost ancestor; only a Window root supplies bounds, and any
			// other root falls back to the work area.
			var wpfSourceRoot = GetVisualTreeRoot(source) as Window;

			if (wpfSourceRoot != null)  // На win-форме
			{
				wpfRsultRect = new Rect(wpfSourceRoot.PointToScreen(new Point(0, 0)), new Size(wpfSourceRoot.ActualWidth, wpfSourceRoot.ActualHeight));
			}
			else  // А может быть и не наWPF'е
			{
				wpfRsultRect = SystemParameters.WorkArea;
			}

			return wpfRsultRect;
		}

		static DependencyObject GetVisualTreeRoot(DependencyObject source)
		{
			var itemIterator = source;
			var lastItem = source;

			// Visual and Visual3D nodes climb the visual tree, others the logical tree; the last
			// non-null node reached is returned.
			while (itemIterator != null)
			{
				lastItem = itemIterator;
				if (itemIterator is System.Windows.Media.Visual || itemIterator is System.Windows.Media.Media3D.Visual3D)
					itemIterator = System.Windows.Media.VisualTreeHelper.GetParent(itemIterator);
				else
					itemIterator = System.Windows.LogicalTreeHelper.GetParent(itemIterator);
			}

			return lastItem;
		}

		void Position(Rect srcRect, HintPosition position)
		{
			// The anchor sits a quarter of the source height beyond the appendix. For top
			// placements it is shifted below the appendix: with source height 40 and appendix
			// height 12, offset becomes 22, while bottom placements keep -10.
			var offset = -srcRect.Height / 4;
			System.Windows.Shapes.Polygon appendix;

			switch (position)
			{
				case HintPosition.LeftTop:
					appendix = RightBottomAppendix;
					offset = appendix.ActualHeight - offset;
					break;
				case HintPosition.RightTop:
					appendix = LeftBottomAppendix;
					offset = appendix.ActualHeight - offset;
					break;
				case HintPosition.LeftBottom:
					appendix = RightTopAppendix;
					break;
				case HintPosition.RightBottom:
					appendix = LeftTopAppendix;
					break;
				// Auto is resolved in Show before this is called, so only the four corner
				// placements arrive here.
				default: throw new NotSupportedException();
			}

			appendix.Visibility = Visibility.Visible;
			// Converts the anchor from appendix coordinates into window coordinates, and the
			// window is then moved so the anchor lands on the source's centre.
			var appendixCenter = this.PointFromScreen(appendix.PointToScreen(new Point(appendix.ActualWidth / 2, offset)));

			this.Left = (srcRect.Left + srcRect.Right) / 2 - appendixCenter.X;
			this.Top = (srcRect.Top + srcRect.Bottom) / 2 - appendixCenter.Y;
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
			// The close is queued on the dispatcher, so it runs after the Deactivated handler
			// returns.
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(this.Close));
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			this.MainPanel.Children.Clear();
			if (Current == this) Current = null;
		}

		private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			Close();
			// Any key dismisses the hint and is marked handled, so it does not reach the hint
			// content.
			e.Handled = true;
		}
	}
}
