/// <summary>
/// Overwrites result one cyclic coordinate at a time with neighbors[0] + weight × (neighbors[1] +
/// neighbors[2] − neighbors[3] − neighbors[4]), stopping when a draw from source reaches threshold
/// or stepIndex reaches count.
/// </summary>
public sealed class RelaxationSolver : SurfaceGenerator
{
    public override void Generate(double weight, double threshold, int count, double[] result, double[] previous, double[][] neighbors)
    {
        ResetSamples(count);

        do
        {
            result[coordinateIndex] = neighbors[0][coordinateIndex] + weight * (neighbors[1][coordinateIndex] + neighbors[2][coordinateIndex] - neighbors[3][coordinateIndex] - neighbors[4][coordinateIndex]);
            coordinateIndex = (coordinateIndex + 1) % count;

            if (!(source.NextFraction() < threshold))
                break;

            stepIndex++;
        }
        while (stepIndex < count);
    }
}
