/// <summary>
/// Presents an ObjectiveFunction to the differential evolution solver: the dimension, starting
/// parameters and maximizing flag come from the objective, and each candidate row is scored by the
/// objective's Evaluate.
/// </summary>
public sealed class ObjectiveAdapter : OptimizationProblem
{
    private ObjectiveFunction _objective;
    private double[] _values;
    private int _sampleCount;

    public ObjectiveAdapter(ObjectiveFunction objective, int sampleCount)
    {
        this._objective = objective;
        this._sampleCount = sampleCount;
        SetParameters(objective.GetParameters());
        // Sized once here; Evaluate scores exactly this many rows.
        _values = new double[GetSampleCount()];
    }

    public override int GetParameterCount()
    {
        return _objective.GetDimension();
    }

    public override int GetSampleCount()
    {
        return _sampleCount;
    }

    public override bool IsMaximizing()
    {
        return _objective.IsDifferentialAvailable();
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] stars)
    {
        for (int i = 0; i < _values.Length; i++)
        {
            _values[i] = _objective.Evaluate(stars[i]);
        }
        // The same array is returned on every call, so each call overwrites the values returned by
        // the previous one.
        return _values;
    }
}
