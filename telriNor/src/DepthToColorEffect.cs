/*
 * Wraps a post-process shader that takes a depth image, a color image and a calibration, and
 * returns the processed result of the depth image. The constructor caches the parameter handles
 * once. ApplyCalibration writes every one of them before each run, so values from a previous call
 * never carry over.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using velveMex;

public sealed class DepthToColorEffect : PostProcessEffect
{
    protected EffectParameter depthTexture;
    protected EffectParameter colorTexture;
    protected EffectParameter depthCoefficient;
    protected EffectParameter horizontalCoefficients;
    protected EffectParameter verticalCoefficients;

    public DepthToColorEffect(GraphicsDevice device, SurfaceFormat format, int textureWidth, int textureHeight)
        : base(device, "Effect", format, textureWidth, textureHeight)
    {
        colorTexture = effect.Parameters["ColorTexture"];
        depthTexture = effect.Parameters["DepthTexture"];
        depthCoefficient = effect.Parameters["DepthCoefficient"];
        horizontalCoefficients = effect.Parameters["HorizontalCoefficients"];
        verticalCoefficients = effect.Parameters["VerticalCoefficients"];
        // These two shader values are set once here and never changed by this class.
        effect.Parameters["GradientScale"].SetValue(6f);
        effect.Parameters["Spacer"].SetValue(0.5f);
    }

    public Texture2D ApplyCalibration(Texture2D depthImage, Texture2D colorImage, IDepthToColorApproximation approximation)
    {
        // A null calibration falls back to the shared default.
        approximation = approximation ?? DepthToColorApproximation.Default;

        depthTexture.SetValue(depthImage);
        colorTexture.SetValue(colorImage);

        depthCoefficient.SetValue((float)approximation.DepthCoefficient);
        // Each vector packs an X coefficient, a Y coefficient and an offset, narrowed from double
        // to float.
        horizontalCoefficients.SetValue(new Vector3((float)approximation.HorizontalXCoefficient, (float)approximation.HorizontalYCoefficient, (float)approximation.HorizontalOffset));
        verticalCoefficients.SetValue(new Vector3((float)approximation.VerticalXCoefficient, (float)approximation.VerticalYCoefficient, (float)approximation.VerticalOffset));

        return ProcessSource((TextureSurface)depthImage);
    }
}
