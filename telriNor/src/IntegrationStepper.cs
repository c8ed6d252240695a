public sealed class IntegrationStepper : SurfaceGenerator
{
    public override void Generate(double scale, double rate, int count, double[] target, double[] origin, double[][] differences)
    {
        ResetSamples(count);
        while (sampleIndex++ < count)
        {
            // The step where sampleIndex reaches count always writes. Other steps write with
            // probability rate.
            if (source.NextFraction() < rate || sampleIndex == count)
            {
                target[sampleCount] = origin[sampleCount] + scale * (differences[0][sampleCount] + differences[1][sampleCount] + differences[2][sampleCount]
                    - differences[3][sampleCount] - differences[4][sampleCount] - differences[5][sampleCount]);
            }
            sampleCount = (sampleCount + 1) % count;
        }
    }
}
