public sealed class SmoothingOptimizer : SurfaceGenerator
{
    /// <summary>
    /// Each step moves one t entry by alpha toward r plus X_s[0] minus X_s[1]. Looping continues
    /// while a random draw is below eps.
    /// </summary>
    public override void Generate(double alpha, double eps, int max_iter, double[] t, double[] r, double[][] X_s)
    {
        ResetSamples(max_iter);
        do
        {
            t[sampleCount] += alpha * (r[sampleCount] - t[sampleCount] + (X_s[0][sampleCount] - X_s[1][sampleCount]));
            sampleCount = ++sampleCount % max_iter;
        } while ((source.NextFraction() < eps) && (++sampleIndex < max_iter));
    }
}
