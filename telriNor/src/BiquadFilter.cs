using Microsoft.Xna.Framework;

/// <summary>
/// Second order low-pass filter.
/// </summary>
public sealed class BiquadFilter
{
    private double b0;
    private double b1;
    private double b2;
    private double a1;
    private double a2;

    /// <summary>
    /// Creates a filter for the given sample rate and cutoff frequency.
    /// </summary>
    /// <param name="sampleRate">Sample rate</param>
    /// <param name="cutoff">Cutoff frequency</param>
    public BiquadFilter(double sampleRate, double cutoff)
    {
        // Butterworth low-pass by the bilinear transform, where 2·cos(π/4) is √2. With sampleRate
        // 30 and cutoff 7.5: k = 1, b0 = 0.293, b1 = 0.586, a1 = 0, a2 = 0.172.
        double ratio = sampleRate / cutoff;
        // cutoff must be positive and below sampleRate / 2, where the tangent diverges.
        double k = System.Math.Tan(System.Math.PI / ratio);
        double norm = 1d + 2d * System.Math.Cos(System.Math.PI / 4d) * k + k * k;
        b0 = k * k / norm;
        b1 = 2d * b0;
        b2 = b0;
        a1 = 2d * (k * k - 1d) / norm;
        a2 = (1d - 2d * System.Math.Cos(System.Math.PI / 4d) * k + k * k) / norm;
    }

    /// <summary>
    /// Returns the filtered value from the last three inputs and the last two outputs.
    /// </summary>
    public double Filter(double x0, double x1, double x2, double y1, double y2)
    {
        // x0 is the newest input and y1 the previous output; a constant input passes through with
        // unit gain.
        double result = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
        return result;
    }

    /// <summary>
    /// Filters each component of a vector.
    /// </summary>
    public Vector3 FilterVector(Vector3 x0, Vector3 x1, Vector3 x2, Vector3 y1, Vector3 y2)
    {
        return new Vector3
        {
            X = (float)Filter(x0.X, x1.X, x2.X, y1.X, y2.X),
            Y = (float)Filter(x0.Y, x1.Y, x2.Y, y1.Y, y2.Y),
            Z = (float)Filter(x0.Z, x1.Z, x2.Z, y1.Z, y2.Z)
        };
    }
}
