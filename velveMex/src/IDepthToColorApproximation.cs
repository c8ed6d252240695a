/*
 * Exposes read-only coefficients and offsets for an approximate depth-to-color relation;
 * implementers supply the values and callers only read them.
 */
namespace velveMex
{
    public interface IDepthToColorApproximation
    {
        double DepthCoefficient { get; }
        double HorizontalOffset { get; }
        double VerticalOffset { get; }

        double HorizontalXCoefficient { get; }
        double HorizontalYCoefficient { get; }
        double VerticalXCoefficient { get; }
        double VerticalYCoefficient { get; }
    }
}
