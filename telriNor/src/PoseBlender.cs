/// <summary>
/// Updates the first count entries of values in place. Each entry is pulled toward donors[0] by
/// attractionWeight, and differenceWeight times donors[1] minus donors[2] is added; candidate is
/// unused.
/// </summary>
public sealed class PoseBlender : SurfaceGenerator
{
    public override void Generate(double differenceWeight, double attractionWeight, int count, double[] values, double[] candidate, double[][] donors)
    {
        for (this.coordinateIndex = 0; this.coordinateIndex < count; this.coordinateIndex++)
        {
            values[this.coordinateIndex] = values[this.coordinateIndex] + attractionWeight * (donors[0][this.coordinateIndex] - values[this.coordinateIndex]) + differenceWeight * (donors[1][this.coordinateIndex] - donors[2][this.coordinateIndex]);
        }
    }
}
