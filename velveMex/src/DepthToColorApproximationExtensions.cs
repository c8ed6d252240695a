/*
 * Maps depth-image points to color-image points with a per-axis affine formula; the horizontal
 * axis also gets a term proportional to the inverse of depth, while the vertical axis does not
 * depend on depth. Apply evaluates the formula and FormatAsString prints it. Invert solves the
 * formula for the depth point and builds the matching ColorToDepthApproximation, whose Apply
 * carries the inverse-depth term on both axes.
 */
using System;
using System.Globalization;

namespace velveMex
{
  public static class DepthToColorApproximationExtensions
  {
    public static void Apply( this IDepthToColorApproximation approximation, double depthX, double depthY, double depthInMeters, out double colorX, out double colorY )
    {
      if ( approximation == null )
      {
        approximation = DepthToColorApproximation.Default;
      }
      // Below 1 mm, zero included, the depth term is left out, so depthInMeters 0 gives the pure
      // affine result that the calibration conversions use to locate the image center.
      colorX = approximation.HorizontalOffset + approximation.HorizontalXCoefficient * depthX + approximation.HorizontalYCoefficient * depthY + ( depthInMeters >= 0.001 ? approximation.DepthCoefficient / depthInMeters : 0 );
      colorY = approximation.VerticalOffset + approximation.VerticalXCoefficient * depthX + approximation.VerticalYCoefficient * depthY;
    }


    public static string FormatAsString( this IDepthToColorApproximation approximation, IFormatProvider formatProvider = null )
    {
      if ( approximation == null )
      {
        return "{null}";
      }
      formatProvider = formatProvider ?? CultureInfo.CurrentCulture;
      return string.Format( formatProvider,
                            "DepthCoefficient = {0}\n" +
                            "HorizontalOffset = {1}\n" +
                            "VerticalOffset = {2}\n" +
                            "HorizontalXCoefficient = {3}\n" +
                            "HorizontalYCoefficient = {4}\n" +
                            "VerticalXCoefficient = {5}\n" +
                            "VerticalYCoefficient = {6}",
                              approximation.DepthCoefficient,
                              approximation.HorizontalOffset,
                              approximation.VerticalOffset,
                              approximation.HorizontalXCoefficient,
                              approximation.HorizontalYCoefficient,
                              approximation.VerticalXCoefficient,
                              approximation.VerticalYCoefficient );
    }

    public static IColorToDepthApproximation Invert( this IDepthToColorApproximation approximation )
    {
      if ( approximation == null )
      {
        return ColorToDepthApproximation.Default;
      }
      var depthCoef = approximation.DepthCoefficient;
      var xxCoef = approximation.HorizontalXCoefficient;
      var xyCoef = approximation.HorizontalYCoefficient;
      var xOffset = approximation.HorizontalOffset;
      var yxCoef = approximation.VerticalXCoefficient;
      var yyCoef = approximation.VerticalYCoefficient;
      var yOffset = approximation.VerticalOffset;
      // This is the negative of the usual xx*yy - xy*yx, and every inverted coefficient below is
      // written against this sign. Only a determinant of exactly zero or the smallest subnormal
      // magnitude is caught here; such an affine part has no inverse, so all coefficients become
      // NaN.
      var determinant = xyCoef * yxCoef - xxCoef * yyCoef;
      if ( Math.Abs( determinant ) <= double.Epsilon )
      {
        return new ColorToDepthApproximation
               {
                 HorizontalDepthCoefficient = double.NaN,
                 HorizontalOffset = double.NaN,
                 HorizontalXCoefficient = double.NaN,
                 HorizontalYCoefficient = double.NaN,
                 VerticalDepthCoefficient = double.NaN,
                 VerticalOffset = double.NaN,
                 VerticalXCoefficient = double.NaN,
                 VerticalYCoefficient = double.NaN
               };
      }
      // Inverts the 2x2 affine part and moves the offsets and the depth term to the other side of
      // the equation. Example: X and Y coefficients 1 and 0 per axis, horizontal offset 0.1 and
      // depth coefficient 0.02 give determinant -1, so depthX = colorX - 0.1 - 0.02 / depth.
      return new ColorToDepthApproximation
             {
               HorizontalDepthCoefficient = yyCoef * depthCoef / determinant,
               VerticalDepthCoefficient = -yxCoef * depthCoef / determinant,
               HorizontalOffset = ( yyCoef * xOffset - xyCoef * yOffset ) / determinant,
               VerticalOffset = ( xxCoef * yOffset - yxCoef * xOffset ) / determinant,
               HorizontalXCoefficient = -yyCoef / determinant,
               HorizontalYCoefficient = xyCoef / determinant,
               VerticalXCoefficient = yxCoef / determinant,
               VerticalYCoefficient = -xxCoef / determinant
             };
    }
  }
}
