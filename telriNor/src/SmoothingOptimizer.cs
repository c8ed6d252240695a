/// <summary>
/// Nudges t one coordinate per step toward r plus the gap between the first two rows of X_s, until
/// max_iter steps pass or the source's next fraction reaches eps.
/// </summary>
public sealed class SmoothingOptimizer : SurfaceGenerator
{
    public override void Generate(double alpha, double eps, int max_iter, double[] t, double[] r, double[][] X_s)
    {
        ResetSamples(max_iter);
        do
        {
            // With alpha 0.5, t = 1, r = 3 and rows holding 2 and 1, t becomes 2.5.
            t[coordinateIndex] += alpha * (r[coordinateIndex] - t[coordinateIndex] + (X_s[0][coordinateIndex] - X_s[1][coordinateIndex]));
            coordinateIndex = ++coordinateIndex % max_iter;
        } while ((source.NextFraction() < eps) && (++stepIndex < max_iter));
    }
}
