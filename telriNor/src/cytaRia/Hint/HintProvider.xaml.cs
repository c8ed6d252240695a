/*
 * Holds a hint's content, placement and width as dependency properties. It opens a HintPopup when
 * its button is clicked. Pressing the button again while its own popup is still current closes
 * that popup instead of reopening it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cytaRia.Hint
{
	/// <summary>
	/// Hint container.
	/// </summary>
	public partial class HintProvider : UserControl
	{
		public HintProvider()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Hint content.
		/// </summary>
		public static readonly DependencyProperty HintProperty;

		/// <summary>
		/// Placement relative to the host.
		/// </summary>
		public static readonly DependencyProperty HintPositionProperty;

		/// <summary>
		/// Hint width.
		/// </summary>
		public static readonly DependencyProperty HintWidthProperty;

		// Constructor
		static HintProvider()
		{
			HintProperty = DependencyProperty.Register("Hint", typeof(UIElement), typeof(HintProvider));
			HintPositionProperty = DependencyProperty.Register("HintPosition", typeof(HintPosition), typeof(HintProvider));
			// The properties are registered without metadata, so HintWidth defaults to 0 and
			// HintPosition to its enum's zero value until they are set.
			HintWidthProperty = DependencyProperty.Register("HintWidth", typeof(int), typeof(HintProvider));
		}

		/// <summary>
		/// Hint content.
		/// </summary>
		public UIElement Hint
		{
			get { return (UIElement)GetValue(HintProperty); }
			set { SetValue(HintProperty, value); }
		}

		/// <summary>
		/// Placement relative to the host.
		/// </summary>
		public HintPosition HintPosition
		{
			get { return (HintPosition)GetValue(HintPositionProperty); }
			set { SetValue(HintPositionProperty, value); }
		}

		/// <summary>
		/// Hint width.
		/// </summary>
		public int HintWidth
		{
			get { return (int)GetValue(HintWidthProperty); }
			set { SetValue(HintWidthProperty, value); }
		}

		HintPopup lastShown;

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			lastShown = HintPopup.Show(this);
		}

		private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// lastShown differs from Current once another popup has replaced it, and then the
			// press is left alone. Marking the press handled keeps the button from receiving it,
			// so the click does not reopen the hint.
			if (lastShown == HintPopup.Current && HintPopup.Current != null)
			{
				lastShown.Close();
				lastShown = null;
				e.Handled = true;
			}
		}
	}
}
