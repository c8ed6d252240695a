/// <summary>
/// Builds a differential-evolution trial vector with exponential crossover. Starting at
/// coordinateIndex and wrapping modulo dimension, it writes parents[0] + factor × (parents[1] −
/// parents[2]) into consecutive coordinates. It stops once a random fraction is not below
/// crossoverRate or stepIndex reaches dimension, so at least one coordinate is always written.
/// </summary>
public sealed class StepSolver : SurfaceGenerator
{
    public override void Generate(double factor, double crossoverRate, int dimension, double[] trial, double[] current, double[][] parents)
    {
        ResetSamples(dimension);
        do
        {
            trial[coordinateIndex] = parents[0][coordinateIndex] + factor * (parents[1][coordinateIndex] - parents[2][coordinateIndex]);
            coordinateIndex = (coordinateIndex + 1) % dimension;
            if (!(source.NextFraction() < crossoverRate))
            {
                break;
            }

            stepIndex++;
        } while (stepIndex < dimension);
    }
}
