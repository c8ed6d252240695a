/*
 * Declares eight read-only coefficients: a depth coefficient, an offset and X and Y coefficients,
 * each in a horizontal and a vertical form. It defines no formula combining them, so their meaning
 * depends on the code that reads them.
 */
namespace velveMex
{
    public interface IColorToDepthApproximation
    {
        /// <summary>
        /// Every member is get-only, so each implementation decides how its values are set.
        /// </summary>
        double HorizontalDepthCoefficient 
        { 
            get; 
        }
        
        double VerticalDepthCoefficient 
        { 
            get; 
        }

        double HorizontalOffset 
        { 
            get; 
        }
        
        double VerticalOffset 
        { 
            get; 
        }

        double HorizontalXCoefficient 
        { 
            get; 
        }
        
        double HorizontalYCoefficient 
        { 
            get; 
        }
        
        double VerticalXCoefficient 
        { 
            get; 
        }
        
        double VerticalYCoefficient 
        { 
            get; 
        }
    }
}
