/*
 * Provides an abstract implementation of IColorToDepthApproximation whose eight getter-only
 * properties each return default(double), which is 0, without reading any state. Because it is
 * abstract, it cannot be instantiated itself, and its internal visibility keeps it out of reach of
 * code outside the assembly.
 */
namespace velveMex.Contracts
{
  abstract class ColorToDepthApproximationContract : IColorToDepthApproximation
  {
    public double HorizontalDepthCoefficient
    {
      get
      {
        return default( double );
      }
    }

    public double VerticalDepthCoefficient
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
