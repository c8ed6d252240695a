public sealed class DifferentialEvolver : SurfaceGenerator
{
    public override void Generate(double weight, double crossoverRate,
    int dimension, double[] trial, double[] baseVector, double[][] donors) {
      this.ResetSamples(dimension);
      // Starting at sampleCount, the index wraps modulo dimension. The pass where sampleIndex
      // reaches dimension always takes the mutant value.
      while (this.sampleIndex++ < dimension) {
        if (this.source.NextFraction() < crossoverRate || this.sampleIndex == dimension) {
          // The mutant adds two donor differences to the base. Components not chosen keep their
          // existing trial value.
          trial[this.sampleCount] = baseVector[this.sampleCount] + weight * (donors[0][this.sampleCount] + donors[1][this.sampleCount] - donors[2][this.sampleCount] - donors[3][this.sampleCount]);
        }
        this.sampleCount = (this.sampleCount + 1) % dimension;
      }
    }
}
