/*
 * Provides an abstract implementation of IDepthToColorApproximation with seven getter-only
 * properties, each returning default(double), which is 0. There is a single depth coefficient here
 * rather than one per axis, matching the depth-to-color Apply, which adds a depth term only to the
 * horizontal result.
 */
namespace velveMex.Contracts
{
  abstract class DepthToColorApproximationContract : IDepthToColorApproximation
  {
    public double DepthCoefficient
    {
      get
      {
        return default( double );
      }
    }

    public double HorizontalOffset
    {
      get
      {
        return default( double );
      }
    }

    public double VerticalOffset
    {
      get
      {
        return default( double );
      }
    }

    public double HorizontalXCoefficient
    {
      get
      {
        return default( double );
      }
    }

    public double HorizontalYCoefficient
    {
      get
      {
        return default( double );
      }
    }

    public double VerticalXCoefficient
    {
      get
      {
        return default( double );
      }
    }

    public double VerticalYCoefficient
    {
      get
      {
        return default( double );
      }
    }
  }
}
