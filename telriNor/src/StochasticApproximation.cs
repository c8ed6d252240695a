/// <summary>
/// Fills aTrial after ResetSamples: starting at the inherited coordinateIndex, each step sets base
/// plus aScale times (donor0 + donor1 − donor2 − donor3) and moves to the next coordinate, wrapping
/// modulo aDimension. At least one coordinate is always written, and the loop stops when a random
/// fraction is not below aCrossoverRate or when stepIndex reaches aDimension.
/// </summary>
public sealed class StochasticApproximation : SurfaceGenerator
{
    public override void Generate(double aScale, double aCrossoverRate, int aDimension, double[] aTrial, double[] aBase, double[][] aDonors)
    {
        ResetSamples(aDimension);

        do
        {
            aTrial[coordinateIndex] = aBase[coordinateIndex] + aScale * (aDonors[0][coordinateIndex] + aDonors[1][coordinateIndex] - aDonors[2][coordinateIndex] - aDonors[3][coordinateIndex]);

            coordinateIndex = (coordinateIndex + 1) % aDimension;

            if (!(source.NextFraction() < aCrossoverRate))
                break;

            stepIndex++;
        }
        while (stepIndex < aDimension);
    }
}
