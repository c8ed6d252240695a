/*
 * A user control whose only code loads its layout, defined in XAML, at construction.
 */
using System.Windows;
using System.Windows.Controls;
using telriNor.CharacterAnimation;

namespace telriNor.Controls
{
  public sealed partial class TimelineTrackControl : UserControl
  {
    public TimelineTrackControl()
    {
      InitializeComponent();
    }


  }
}
