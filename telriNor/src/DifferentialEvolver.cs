public sealed class DifferentialEvolver : SurfaceGenerator
{
    public override void Generate(double weight, double crossoverRate,
    int dimension, double[] trial, double[] baseVector, double[][] donors) {
      this.ResetSamples(dimension);
      // Starting at coordinateIndex, the index wraps modulo dimension. The pass where stepIndex
      // reaches dimension always takes the mutant value.
      while (this.stepIndex++ < dimension) {
        if (this.source.NextFraction() < crossoverRate || this.stepIndex == dimension) {
          // The mutant adds two donor differences to the base. Components not chosen keep their
          // existing trial value.
          trial[this.coordinateIndex] = baseVector[this.coordinateIndex] + weight * (donors[0][this.coordinateIndex] + donors[1][this.coordinateIndex] - donors[2][this.coordinateIndex] - donors[3][this.coordinateIndex]);
        }
        this.coordinateIndex = (this.coordinateIndex + 1) % dimension;
      }
    }
}
