/*
 * Holds the seven mutable coefficients that DepthToColorApproximationExtensions.Apply reads, with
 * a depth term on the horizontal axis only. Default is converted from
 * InternalCalibrationParameters.Default at type initialization, and
 * ColorToDepthApproximation.Default is in turn inverted from it.
 */
namespace velveMex
{
  public sealed class DepthToColorApproximation : IDepthToColorApproximation
  {
    public double DepthCoefficient { get; set; }
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }

    public double HorizontalXCoefficient { get; set; }
    public double HorizontalYCoefficient { get; set; }
    public double VerticalXCoefficient { get; set; }
    public double VerticalYCoefficient { get; set; }

    public override string ToString()
    {
      return DepthToColorApproximationExtensions.FormatAsString( this );
    }

    public static readonly IDepthToColorApproximation Default = InternalCalibrationParameters.Default.ToDepthToColorApproximation();
  }
}
