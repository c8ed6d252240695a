/// <summary>
/// Base of the differential-evolution strategies: each Generate call builds one trial vector.
/// </summary>
public abstract class SurfaceGenerator
{
    protected RandomSource2 source;
    protected int coordinateIndex;
    protected int stepIndex;

    public abstract void Generate(double scale, double crossoverRate, int dimension, double[] trial, double[] baseVector, double[][] donors);

    public void SetSource(RandomSource2 random)
    {
        source = random;
    }

    // Starts the coordinate walk at a random index below dimension.
    protected void ResetSamples(int dimension)
    {
        coordinateIndex = source.NextIndex(dimension);
        stepIndex = 0;
    }
}
