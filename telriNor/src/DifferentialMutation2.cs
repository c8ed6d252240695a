/// <summary>
/// Fills results with a differential mutation of the first three alternatives. Each visited
/// coordinate, with probability crossoverProbability, becomes alternatives[0] plus a shared random
/// scale times the difference of alternatives[1] and alternatives[2]; other coordinates keep
/// whatever results already holds.
/// </summary>
public sealed class DifferentialMutation2 : SurfaceGenerator
{
    protected double noiseScale;
    protected int drawCount;

    public override void Generate(double standartDeviation, double crossoverProbability, 
        int size, double[] results, double[] mean, double[][] alternatives)
    {
        ResetSamples(size);

        noiseScale = 0;
        drawCount = 0;
        while (drawCount < 12)
        {
            noiseScale += source.NextFraction();
            drawCount++;
        }
        // Summing twelve fractions and subtracting 6 is the classic approximation of a zero-mean
        // normal draw; one draw serves every coordinate of this call.
        noiseScale = (noiseScale - 6) * standartDeviation;

        stepIndex = 0;
        while (stepIndex < size)
        {
            if (source.NextFraction() < crossoverProbability)
            {
                results[coordinateIndex] = alternatives[0][coordinateIndex] +
                    noiseScale * (alternatives[1][coordinateIndex] - alternatives[2][coordinateIndex]);
            }
            // Visits all size positions exactly once, starting at coordinateIndex and wrapping modulo
            // size.
            coordinateIndex = (coordinateIndex + 1) % size;
            stepIndex++;
        }
    }
}
