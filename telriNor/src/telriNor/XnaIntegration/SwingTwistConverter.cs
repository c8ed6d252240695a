/*
 * One-way WPF binding converter that shows a quaternion as swing, swing1, swing2 and twist angles.
 * SwingTwist computes the angles, which are shown in degrees with one decimal place. Converting
 * back always throws NotSupportedException.
 */
namespace telriNor.XnaIntegration
{
  using System;
  using System.Windows.Data;
  using telriNor.CharacterAnimation;
  using Microsoft.Xna.Framework;

  [ValueConversion(typeof(Quaternion), typeof(string))]
  public class SwingTwistConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // The unboxing cast throws if value is null or is not a Quaternion.
      var rot = (Quaternion) value;
      var st = new SwingTwist(rot);

      return string.Format("Swing {0:0.0} Swing1 {1:0.0} Swing2 {2:0.0}  Twist {3:0.0}", 
        MathHelper.ToDegrees(st.Swing), MathHelper.ToDegrees(st.Swing1), MathHelper.ToDegrees(st.Swing2), MathHelper.ToDegrees(st.Twist));
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
