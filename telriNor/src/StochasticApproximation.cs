public sealed class StochasticApproximation : SurfaceGenerator
{
    public override void Generate(double aScale, double aCrossoverRate, int aDimension, double[] aTrial, double[] aBase, double[][] aDonors)
    {
        // Each component is the base plus the scaled difference of two donor pairs.
        ResetSamples(aDimension);

        int next;

        do
        {
            aTrial[sampleCount] = aBase[sampleCount] + aScale * (aDonors[0][sampleCount] + aDonors[1][sampleCount] - aDonors[2][sampleCount] - aDonors[3][sampleCount]);

            // The component index wraps, so a walk can start mid-vector and continue at zero.
            sampleCount = (sampleCount + 1) % aDimension;

            // Stops at the first draw not below the crossover rate, or after aDimension steps.
            if (!(source.NextFraction() < aCrossoverRate))
                break;

            sampleIndex = next = sampleIndex + 1;
        }
        while (next < aDimension);
    }
}
