public sealed class DifferentialMutation2 : SurfaceGenerator
{
    protected double noiseScale;
    protected int sampleIndex2;

    public override void Generate(double standartDeviation, double crossoverProbability, 
        int size, double[] results, double[] mean, double[][] alternatives)
    {
        ResetSamples(size);

        // The sum of 12 uniform draws minus 6 approximates a standard normal: mean 0, variance 1.
        noiseScale = 0;
        sampleIndex2 = 0;
        while (sampleIndex2 < 12)
        {
            noiseScale += source.NextFraction();
            sampleIndex2++;
        }
        noiseScale = (noiseScale - 6) * standartDeviation;

        sampleIndex = 0;
        while (sampleIndex < size)
        {
            if (source.NextFraction() < crossoverProbability)
            {
                results[sampleCount] = alternatives[0][sampleCount] +
                    noiseScale * (alternatives[1][sampleCount] - alternatives[2][sampleCount]);
            }
            // Visits all size positions exactly once, starting at sampleCount and wrapping modulo
            // size.
            sampleCount = (sampleCount + 1) % size;
            sampleIndex++;
        }
    }
}
