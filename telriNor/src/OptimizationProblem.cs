/// <summary>
/// Base contract for problems handed to DifferentialEvolutionSolver: subclasses supply parameter
/// and sample counts, direction and batch scoring, and store a parameter vector that stays null
/// until SetParameters is called.
/// </summary>
public abstract class OptimizationProblem
{
    private double[] parameters;

    public abstract int GetParameterCount();

    public abstract int GetSampleCount();

    public abstract bool IsMaximizing();

    public abstract double[] Evaluate(DifferentialEvolutionSolver solver, double[][] alternatives);

    /// <summary>
    /// Starts at double.MaxValue, the worst value for a minimization.
    /// </summary>
    public double BestValue = double.MaxValue;

    public OptimizationProblem()
    {
        SetParameters(null);
    }

    public double[] GetParameters()
    {
        return parameters;
    }

    protected void SetParameters(double[] value)
    {
        parameters = value;
    }
}
