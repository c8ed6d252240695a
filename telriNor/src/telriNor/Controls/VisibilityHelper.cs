/*
 * Exposes two visibility properties for binding; both always return Collapsed, so anything bound
 * to them stays hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace telriNor.Controls
{
  public class VisibilityHelper
  {
    public Visibility DebugVisibility
    {
      get
      {
        return Visibility.Collapsed;
      }
    }

    public Visibility Debug2Visibility
    {
      get
      {
        return Visibility.Collapsed;
      }
    }
  }
}
