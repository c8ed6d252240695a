/*
 * Turns a color-image point and a depth in meters into a depth-image point with eight
 * coefficients: each axis is affine in the color coordinates plus a term proportional to the
 * inverse of depth. Apply evaluates that formula and uses Default when given null. Default is
 * computed once, at type initialization, by inverting DepthToColorApproximation.Default, so it
 * follows that type's default coefficients.
 */
using System;
using System.Globalization;

namespace velveMex
{
  public sealed class ColorToDepthApproximation : IColorToDepthApproximation
  {
    public double HorizontalDepthCoefficient { get; set; }
    public double VerticalDepthCoefficient { get; set; }
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }


    public double HorizontalXCoefficient { get; set; }
    public double HorizontalYCoefficient { get; set; }
    public double VerticalXCoefficient { get; set; }
    public double VerticalYCoefficient { get; set; }

    public override string ToString()
    {
      return ColorToDepthApproximationExtensions.FormatAsString(this);
    }

    /// <summary>
    /// If the source coefficients have a zero determinant, Invert yields an instance whose every
    /// coefficient is NaN.
    /// </summary>
    public static readonly IColorToDepthApproximation Default = DepthToColorApproximation.Default.Invert();
  }

  public static class ColorToDepthApproximationExtensions
  {
    public static void Apply( this IColorToDepthApproximation approximation, double colorX, double colorY, double depthInMeters, out double depthX, out double depthY )
    {
      if ( approximation == null )
      {
        approximation = ColorToDepthApproximation.Default;
      }
      // Depths under 1 mm, including zero and negatives, drop the inverse-depth term instead of
      // dividing by a near-zero value. Example: offset 0.1, X coefficient 1, Y coefficient 0,
      // depth coefficient 0.02, colorX 0.5 and depth 2 give 0.1 + 0.5 + 0.01 = 0.61.
      depthX = approximation.HorizontalOffset + approximation.HorizontalXCoefficient * colorX + approximation.HorizontalYCoefficient * colorY + ( depthInMeters >= 0.001 ? approximation.HorizontalDepthCoefficient / depthInMeters : 0 );
      depthY = approximation.VerticalOffset + approximation.VerticalXCoefficient * colorX + approximation.VerticalYCoefficient * colorY + ( depthInMeters >= 0.001 ? approximation.VerticalDepthCoefficient / depthInMeters : 0 );
    }

    public static string FormatAsString( this IColorToDepthApproximation approximation, IFormatProvider formatProvider = null )
    {
      // Null prints a marker instead of throwing. Otherwise the eight values go on separate lines,
      // formatted by the given provider or by the current culture.
      if ( approximation == null )
      {
        return "{null}";
      }
      formatProvider = formatProvider ?? CultureInfo.CurrentCulture;
      return string.Format( formatProvider,
                            "HorizontalDepthCoefficient = {0}\n" +
                            "VerticalDepthCoefficient = {1}\n" +
                            "HorizontalOffset = {2}\n" +
                            "VerticalOffset = {3}\n" +
                            "HorizontalXCoefficient = {4}\n" +
                            "HorizontalYCoefficient = {5}\n" +
                            "VerticalXCoefficient = {6}\n" +
                            "VerticalYCoefficient = {7}",
                              approximation.HorizontalDepthCoefficient,
                              approximation.VerticalDepthCoefficient,
                              approximation.HorizontalOffset,
                              approximation.VerticalOffset,
                              approximation.HorizontalXCoefficient,
                              approximation.HorizontalYCoefficient,
                              approximation.VerticalXCoefficient,
                              approximation.VerticalYCoefficient );
    }
  }
}
