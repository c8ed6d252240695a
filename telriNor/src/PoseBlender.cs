public sealed class PoseBlender : SurfaceGenerator
{
    public override void Generate(double differenceWeight, double attractionWeight, int count, double[] values, double[] candidate, double[][] donors)
    {
        for (this.sampleCount = 0; this.sampleCount < count; this.sampleCount++)
        {
            // Adds a pull toward donors[0] plus a scaled difference of donors[1] and donors[2].
            // For example, 1 + 0.5·(3−1) + 0.9·(4−2) = 3.8.
            values[this.sampleCount] = values[this.sampleCount] + attractionWeight * (donors[0][this.sampleCount] - values[this.sampleCount]) + differenceWeight * (donors[1][this.sampleCount] - donors[2][this.sampleCount]);
        }
    }
}
