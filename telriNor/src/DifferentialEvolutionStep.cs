/// <summary>
/// Fills a differential-evolution trial vector by exponential crossover: consecutive coordinates,
/// wrapping around, get target plus factor times the donor difference.
/// </summary>
public sealed class DifferentialEvolutionStep : SurfaceGenerator
{
    public override void Generate(double factor, double crossoverRate, int dimension, double[] trial, double[] target, double[][] donors)
    {
        ResetSamples(dimension);
        do
        {
            trial[coordinateIndex] = target[coordinateIndex] + factor * (donors[0][coordinateIndex] - donors[1][coordinateIndex]);
            coordinateIndex = (coordinateIndex + 1) % dimension;
            // Stops at the first draw not below crossoverRate, so at least one coordinate is
            // always written.
            if (!(source.NextFraction() < crossoverRate))
                break;
        } while (++stepIndex < dimension);
    }
}
