/*
 * Builds a differential-evolution trial vector. It walks all dimension coordinates cyclically from
 * the coordinate set up by ResetSamples. A coordinate is replaced by base plus scale times the
 * donor difference when a random fraction falls below crossoverRate.
 */
using telriNor.CharacterAnimation;

public sealed class DifferentialEvolutionOperator : SurfaceGenerator
{
    public override void Generate(double scale, double crossoverRate, int dimension, double[] trial, double[] baseVector, double[][] donors)
    {
        this.ResetSamples(dimension);
        while (this.stepIndex++ < dimension)
        {
            // The step where stepIndex equals dimension always crosses over, so at least one
            // coordinate changes.
            if ((this.source.NextFraction() < crossoverRate) || (this.stepIndex == dimension))
            {
                trial[this.coordinateIndex] = baseVector[this.coordinateIndex] + (scale * (donors[0][this.coordinateIndex] - donors[1][this.coordinateIndex]));
            }
            int next = this.coordinateIndex + 1;
            // Wraps the index past the end, e.g. dimension 3 moves 2 to 0.
            while (next >= dimension)
            {
                next -= dimension;
            }
            this.coordinateIndex = next;
        }
    }
}
