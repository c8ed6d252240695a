/*
 * Locates the strongest filter response in a frame. FindPeak blends the frame with the source
 * texture given to SetSource, runs this pass's own effect on the blend, then reads the result back
 * to the CPU and scans it for its largest value. The intermediate and final textures are kept in
 * public fields after each call. SetSource has to come before FindPeak, because the source stays
 * null until then.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Finds the pixel with the highest response after filtering a frame against a source texture.
/// </summary>
public sealed class PeakDetector : EffectPass2
{
    private RestorableTexture2D restorableSource;
    private TextureBlendEffect2 blendPass;
    private readonly Vector4[] vectorBuffer;
    private readonly float[] floatBuffer;
    public Texture2D inputTexture;
    public Texture2D filteredTexture;
    public Texture2D resultTexture;
    private readonly float baseThreshold;
    public readonly float doubleThreshold;
    private EffectParameter thresholdParameter;
    private EffectParameter colorParameter;

    public PeakDetector(GraphicsDevice device, SurfaceFormat format, int width, int height)
        : base(device, StringLookup.LoadString(-1634234496), format, width, height)
    {
        blendPass = new TextureBlendEffect2(device, StringLookup.LoadString(-1634234539), format, width, height);
        // The threshold is read once from the effect at construction, so doubleThreshold stays
        // fixed even after SetThreshold changes a parameter.
        baseThreshold = effect.Parameters[StringLookup.LoadString(-1634234470)].GetValueSingle();
        doubleThreshold = 2f * baseThreshold;
        colorParameter = effect.Parameters[StringLookup.LoadString(-1634234510)];
        thresholdParameter = effect.Parameters[StringLookup.LoadString(-1634234383)];
        restorableSource = null;
        // Only the buffer for the constructed format is allocated, with one element per pixel as
        // GetData needs; LocatePeak chooses its branch by the result texture's format.
        if (format == SurfaceFormat.Vector4)
        {
            vectorBuffer = new Vector4[width * height];
        }
        else
        {
            floatBuffer = new float[width * height];
        }
    }

    public float GetThreshold()
    {
        return thresholdParameter.GetValueSingle();
    }

    public void SetThreshold(float value)
    {
        thresholdParameter.SetValue(value);
    }

    public Color GetColor()
    {
        return new Color(colorParameter.GetValueVector3());
    }

    public void SetColor(Color value)
    {
        colorParameter.SetValue(value.ToVector3());
    }

    /// <summary>
    /// Sets the texture that frames are compared with.
    /// </summary>
    public void SetSource(Texture2D source)
    {
        restorableSource = new RestorableTexture2D(source);
        // The source is wrapped in a RestorableTexture2D, and that same wrapper is exposed through
        // inputTexture.
        inputTexture = restorableSource;
    }

    /// <summary>
    /// Returns the position of the strongest response in a frame.
    /// </summary>
    public Vector2 FindPeak(Texture2D frame)
    {
        Texture2D filtered = blendPass.ApplyTextures(frame, restorableSource);
        filteredTexture = filtered;
        Texture2D result = Apply(filtered);
        resultTexture = result;
        return LocatePeak(result);
    }

    private Vector2 LocatePeak(Texture2D texture)
    {
        // The scan is row-major and compares strictly against a best value that starts at zero, so
        // ties keep the first pixel found, and a result with nothing above zero gives (0, 0); for
        // example, 0.2 at (5, 0) and again at (3, 1) gives (5, 0).
        Vector2 peak = new Vector2(0f, 0f);
        if (texture.Format == SurfaceFormat.Vector4)
        {
            texture.GetData<Vector4>(vectorBuffer);
            Vector4 best = new Vector4(0f, 0f, 0f, 0f);
            for (int y = 0; y < texture.Height; y++)
            {
                for (int x = 0; x < texture.Width; x++)
                {
                    int index = texture.Width * y + x;
                    // For Vector4 results only the X component is compared, although the whole
                    // vector is kept as the best.
                    if (vectorBuffer[index].X > best.X)
                    {
                        best = vectorBuffer[index];
                        peak = new Vector2((float)x, (float)y);
                    }
                }
            }
        }
        else
        {
            texture.GetData<float>(floatBuffer);
            float best = 0f;
            for (int y = 0; y < texture.Height; y++)
            {
                for (int x = 0; x < texture.Width; x++)
                {
                    int index = texture.Width * y + x;
                    if (floatBuffer[index] > best)
                    {
                        best = floatBuffer[index];
                        peak = new Vector2((float)x, (float)y);
                    }
                }
            }
        }
        return peak;
    }
}
