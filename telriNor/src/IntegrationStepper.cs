/// <summary>
/// Writes target coordinates as origin plus scale times (differences 0 to 2 minus differences 3 to
/// 5), walking coordinates cyclically and updating each with probability rate.
/// </summary>
public sealed class IntegrationStepper : SurfaceGenerator
{
    public override void Generate(double scale, double rate, int count, double[] target, double[] origin, double[][] differences)
    {
        ResetSamples(count);
        while (stepIndex++ < count)
        {
            // The step where stepIndex reaches count always writes. Other steps write with
            // probability rate.
            if (source.NextFraction() < rate || stepIndex == count)
            {
                target[coordinateIndex] = origin[coordinateIndex] + scale * (differences[0][coordinateIndex] + differences[1][coordinateIndex] + differences[2][coordinateIndex]
                    - differences[3][coordinateIndex] - differences[4][coordinateIndex] - differences[5][coordinateIndex]);
            }
            // Wrapping keeps the index within count coordinates; with count 4, index 3 returns to
            // 0.
            coordinateIndex = (coordinateIndex + 1) % count;
        }
    }
}
