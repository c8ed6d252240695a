public sealed class RelaxationSolver : SurfaceGenerator
{
    public override void Generate(double weight, double threshold, int count, double[] result, double[] previous, double[][] neighbors)
    {
        ResetSamples(count);

        do
        {
            // Writes one sample, then wraps the cursor; a count of 0 throws DivideByZeroException.
            result[sampleCount] = neighbors[0][sampleCount] + weight * (neighbors[1][sampleCount] + neighbors[2][sampleCount] - neighbors[3][sampleCount] - neighbors[4][sampleCount]);
            sampleCount = (sampleCount + 1) % count;

            // A draw at or above threshold ends the pass early.
            if (!(source.NextFraction() < threshold))
                break;

            sampleIndex++;
        }
        while (sampleIndex < count);
    }
}
