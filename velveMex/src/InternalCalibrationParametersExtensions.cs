/*
 * Converts between the physical parameters of a depth and a color camera (fields of view,
 * optical-center shift, rotation around Z, distance between cameras) and DepthToColorApproximation
 * coefficients. Coefficients are built from tangents of half fields of view, and the offsets are
 * then fixed so that the image center lands on the shifted optical center. The reverse conversion
 * undoes those formulas but needs the depth camera's fields of view passed in, since the
 * coefficients do not hold them.
 */
using System;
using System.Diagnostics.Contracts;
using System.Globalization;

namespace velveMex
{
  public static class InternalCalibrationParametersExtensions
  {
    public static string FormatAsString( this IInternalCalibrationParameters calibParams, IFormatProvider formatProvider = null )
    {
      if ( calibParams == null )
      {
        return "{null}";
      }
      formatProvider = formatProvider ?? CultureInfo.CurrentCulture;
      return string.Format( formatProvider,
                            "Depth Camera FOV: {0}° x {1}°\nColor Camera FOV: {2}° x {3}°\nColor Camera Optical Center Shift = {4} x {5}\nColor Camera Rotation Around 0Z = {6}°\nDistance Between Cameras = {7} m",
                              calibParams.DepthCameraHorizontalFieldOfViewInDegrees,
                              calibParams.DepthCameraVerticalFieldOfViewInDegrees,
                              calibParams.ColorCameraHorizontalFieldOfViewInDegrees,
                              calibParams.ColorCameraVerticalFieldOfViewInDegrees,
                              calibParams.ColorCameraHorizontalShiftOfOpticalCenter,
                              calibParams.ColorCameraVerticalShiftOfOpticalCenter,
                              calibParams.ColorCameraRotationAroundZInDegrees,
                              calibParams.DistanceBetweenCamerasInMeters );

    }

    /// <summary>
    /// Null yields InternalCalibrationParameters.Default. Shifts come from where Apply, at depth 0
    /// and so without a depth term, sends the center (0.5, 0.5).
    /// </summary>
    public static IInternalCalibrationParameters ToInternalCalibrationParameters( this IDepthToColorApproximation approximation, double depthCameraHorizontalFieldOfViewInDegrees, double depthCameraVerticalFieldOfViewInDegrees )
    {
      if ( approximation == null )
      {
        return InternalCalibrationParameters.Default;
      }
      var tanHFov = Math.Tan( depthCameraHorizontalFieldOfViewInDegrees.ToTanArg() );
      var tanVFov = Math.Tan( depthCameraVerticalFieldOfViewInDegrees.ToTanArg() );
      var depthRatio = tanHFov / tanVFov;
      double shiftX, shiftY;
      approximation.Apply( 0.5, 0.5, 0, out shiftX, out shiftY );

      // Color fields of view are rescaled by 1 / X and 1 / Y coefficients. The rotation sine is
      // the mean of xy/xx*ratio and -yx/yy/ratio, two estimates that agree for coefficients built
      // by ToDepthToColorApproximation. The distance undoes that method's depth coefficient, and
      // Abs makes it non-negative.
      return new InternalCalibrationParameters
      {
        DepthCameraHorizontalFieldOfViewInDegrees = depthCameraHorizontalFieldOfViewInDegrees,
        DepthCameraVerticalFieldOfViewInDegrees = depthCameraVerticalFieldOfViewInDegrees,
        ColorCameraHorizontalFieldOfViewInDegrees = depthCameraHorizontalFieldOfViewInDegrees.ScaleFov( 1 / approximation.HorizontalXCoefficient ),
        ColorCameraVerticalFieldOfViewInDegrees = depthCameraVerticalFieldOfViewInDegrees.ScaleFov( 1 / approximation.VerticalYCoefficient ),
        ColorCameraHorizontalShiftOfOpticalCenter = shiftX - 0.5,
        ColorCameraVerticalShiftOfOpticalCenter = shiftY - 0.5,
        ColorCameraRotationAroundZInDegrees = Math.Asin( ( approximation.HorizontalYCoefficient / approximation.HorizontalXCoefficient * depthRatio - approximation.VerticalXCoefficient / approximation.VerticalYCoefficient / depthRatio ) / 2 ).ToDegrees(),
        DistanceBetweenCamerasInMeters = Math.Abs( 2 * approximation.DepthCoefficient / approximation.HorizontalXCoefficient * Math.Tan( depthCameraHorizontalFieldOfViewInDegrees.ToTanArg() ) )
      };
    }

    public static IDepthToColorApproximation ToDepthToColorApproximation( this IInternalCalibrationParameters calibParams )
    {
      if ( calibParams == null )
      {
        // Unlike the reverse conversion, null input returns null here.
        return null;
      }
      var tanHFov = Math.Tan( calibParams.DepthCameraHorizontalFieldOfViewInDegrees.ToTanArg() );
      var tanHColorFov = Math.Tan( calibParams.ColorCameraHorizontalFieldOfViewInDegrees.ToTanArg() );
      var tanVFov = Math.Tan( calibParams.DepthCameraVerticalFieldOfViewInDegrees.ToTanArg() );
      var tanVColorFov = Math.Tan( calibParams.ColorCameraVerticalFieldOfViewInDegrees.ToTanArg() );
      // The cross-coupling coefficients below divide or multiply by this ratio, which lets the
      // reverse conversion recover the same sine from either of them.
      var depthRatio = tanHFov / tanVFov;
      var colorAngleSin = Math.Sin( calibParams.ColorCameraRotationAroundZInDegrees.ToRadians() );
      var xyCoef = colorAngleSin * tanHFov / tanHColorFov / depthRatio;
      var yxCoef = -colorAngleSin * tanVFov / tanVColorFov * depthRatio;
      // Offsets stay 0 until the center correction below. The X and Y coefficients are ratios of
      // depth to color half-FOV tangents; for example, 60° depth and 45° color give 0.577 / 0.414
      // ≈ 1.39.
      var approximation = new DepthToColorApproximation
                          {
                            DepthCoefficient = -calibParams.DistanceBetweenCamerasInMeters * ( tanHFov / tanHColorFov ) / 2 / Math.Tan( calibParams.DepthCameraHorizontalFieldOfViewInDegrees.ToTanArg() ),
                            HorizontalXCoefficient = tanHFov / tanHColorFov,
                            HorizontalYCoefficient = xyCoef,
                            VerticalXCoefficient = yxCoef,
                            VerticalYCoefficient = tanVFov / tanVColorFov
                          };
      double shiftX, shiftY;
      approximation.Apply( 0.5, 0.5, 0, out shiftX, out shiftY );
      // Moves the offset so that Apply at the center returns 0.5 plus the optical-center shift.
      // Example: X coefficient 0.8, Y coefficient 0 and shift 0.02 give shiftX 0.4 and offset 0.5
      // + 0.02 - 0.4 = 0.12, so the center maps to 0.12 + 0.4 = 0.52.
      approximation.HorizontalOffset = approximation.HorizontalOffset + 0.5 + calibParams.ColorCameraHorizontalShiftOfOpticalCenter - shiftX;
      approximation.VerticalOffset = approximation.VerticalOffset + 0.5 + calibParams.ColorCameraVerticalShiftOfOpticalCenter - shiftY;
      return approximation;
    }

    /// <summary>
    /// Rescales a field of view through its half-angle tangent, as 2 * atan(tan(fov / 2) * scale).
    /// Example: 60° with scale 2 gives 2 * atan(1.155) ≈ 98.2°.
    /// </summary>
    private static double ScaleFov( this double srcFov, double scale )
    {
      return Math.Atan( Math.Tan( srcFov.ToTanArg() ) * scale ).FromTanArg();
    }

    [Pure]
    private static double ToRadians( this double angle )
    {
      return angle * Math.PI / 180;
    }

    [Pure]
    private static double ToDegrees( this double angle )
    {
      return angle * 180 / Math.PI;
    }

    /// <summary>
    /// Turns a full angle in degrees into the half angle in radians that Math.Tan receives; for
    /// example, 60° becomes 0.5236 / 2 = 0.2618.
    /// </summary>
    [Pure]
    private static double ToTanArg( this double angle )
    {
      return angle.ToRadians() / 2;
    }

    /// <summary>
    /// Reverses ToTanArg, turning a half angle in radians back into a full angle in degrees.
    /// </summary>
    [Pure]
    private static double FromTanArg( this double tanArg )
    {
      return tanArg.ToDegrees() * 2;
    }
  }
}
