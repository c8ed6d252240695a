using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Provides the blur effect <see cref="RadialBlurEffect"/>.
/// </summary>
/// <remarks>
/// The texture is blurred in several passes, each rotated by a fraction of Pi.
/// </remarks>
public sealed class RadialBlurEffect : EffectPass2
{
    /// <summary>
    /// The first sample level of each pass.
    /// </summary>
    public int sampleStart;

    /// <summary>
    /// The sample spread.
    /// </summary>
    public float spreadFactor;

    /// <summary>
    /// Number of rotated passes
    /// </summary>
    private int passCount = 1;

    /// <summary>
    /// Pi / PassCount
    /// </summary>
    private float psi;

    /// <summary>
    /// The bounds of the output
    /// </summary>
    public Rectangle outputBounds;

    /// <summary>
    /// Blur levels
    /// </summary>
    private SummedAreaFilter blurred;

    /// <summary>
    /// Unblurred levels
    /// </summary>
    private PingPongFilter2 unblurred;

    /// <summary>
    /// Temporary target
    /// </summary>
    private PingPongFilter2 temporary;

    /// <summary>
    /// Effect parameters
    /// </summary>
    private EffectParameter param;
    private EffectParameter blurSigma;
    private EffectParameter sampleLevel;
    private EffectParameter colour;
    private EffectParameter samples;
    private EffectParameter intensity;

    /// <summary>
    /// The image being blurred
    /// </summary>
    private Texture2D image;

    /// <summary>
    /// The colour response
    /// </summary>
    private float colourResponse;

    /// <summary>
    /// The sprite batch used for rotating and drawing
    /// </summary>
    private SpriteBatch spriteBatch;

    /// <summary>
    /// Gets a value indicating how many samples are taken per pass.
    /// </summary>
    /// <returns>The sample count.</returns>
    public int GetSampleCount()
    {
        // The effect stores the count as a float. Reading it truncates back to int.
        return (int)samples.GetValueSingle();
    }

    /// <summary>
    /// Sets a value indicating how many samples are taken per pass.
    /// </summary>
    /// <param name="value">The sample count.</param>
    public void SetSampleCount(int value)
    {
        samples.SetValue((float)value);
    }

    /// <summary>
    /// Gets the tint.
    /// </summary>
    /// <returns>The colour.</returns>
    public Color GetTint()
    {
        return new Color(colour.GetValueVector4());
    }

    /// <summary>
    /// Sets the tint.
    /// </summary>
    /// <param name="value">The colour.</param>
    public void SetTint(Color value)
    {
        colour.SetValue(value.ToVector4());
    }

    /// <summary>
    /// Gets the number of rotated passes.
    /// </summary>
    /// <returns>The passes.</returns>
    public int GetRotationCount()
    {
        return passCount;
    }

    /// <summary>
    /// Sets the number of rotated passes.
    /// </summary>
    /// <param name="value">The passes.</param>
    public void SetRotationCount(int value)
    {
        passCount = value;
        // Angles are L * psi for L below passCount, covering [0, Pi). Example: 4 passes give 0,
        // 45, 90 and 135 degrees. A value of 0 makes psi infinite.
        psi = (float)(Math.PI / passCount);
    }

    /// <summary>
    /// Gets the intensity.
    /// </summary>
    /// <returns>The intensity.</returns>
    public float GetIntensity()
    {
        return intensity.GetValueSingle();
    }

    /// <summary>
    /// Sets the intensity.
    /// </summary>
    /// <param name="value">The intensity.</param>
    public void SetIntensity(float value)
    {
        intensity.SetValue(value);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RadialBlurEffect"/> class.
    /// </summary>
    /// <param name="device">The graphics device.</param>
    /// <param name="screenWidth">Width of the screen.</param>
    /// <param name="screenHeight">Height of the screen.</param>
    public RadialBlurEffect(GraphicsDevice device, int screenWidth, int screenHeight)
        : base(device, StringLookup.LoadString(-1634237772), SurfaceFormat.Vector4, screenWidth, screenHeight)
    {
        // Texel size of this pass's bounds: a width of 1280 gives 1/1280.
        Vector2 tex = new Vector2(1f / bounds.Width, 1f / bounds.Height);
        effect.Parameters[StringLookup.LoadString(-1634237809)].SetValue(tex);

        // With the default of one pass, only angle 0 is used.
        psi = (float)(Math.PI / passCount);

        blurred = new SummedAreaFilter(device, SurfaceFormat.Single, screenWidth, screenHeight);
        unblurred = new PingPongFilter2(device, screenWidth, screenHeight);
        temporary = new PingPongFilter2(device, screenWidth, screenHeight);

        outputBounds = bounds;

        param = effect.Parameters[StringLookup.LoadString(-1634237793)];
        blurSigma = effect.Parameters[StringLookup.LoadString(-1634237715)];
        sampleLevel = effect.Parameters[StringLookup.LoadString(-1634237760)];
        samples = effect.Parameters[StringLookup.LoadString(-1634237733)];
        samples.SetValue(GetSampleCount());
        colour = effect.Parameters[StringLookup.LoadString(-1634235075)];
        colour.SetValue(Color.White.ToVector4());
        intensity = effect.Parameters[StringLookup.LoadString(-1634235127)];
        spreadFactor = 2f;

        // The defaults scale with height: 720 gives 180 samples starting at 45.
        SetSampleCount(bounds.Height / 4);
        sampleStart = bounds.Height / 16;

        colourResponse = 0.4f;
        // Set once here. No setter changes it later.
        effect.Parameters[StringLookup.LoadString(-1634235039)].SetValue(colourResponse);

        spriteBatch = new SpriteBatch(device);
    }

    /// <summary>
    /// Applies the rotated blur to the specified texture.
    /// </summary>
    /// <param name="texture">Texture to blur</param>
    /// <returns>The blurred texture</returns>
    public override Texture2D Apply(Texture2D texture)
    {
        image = texture;

        Vector2 centre;
        // Integer halves: a width of 1281 gives a centre X of 640.
        centre.X = bounds.Width / 2;
        centre.Y = bounds.Height / 2;

        // unblurred is cleared once per call, so every rotation feeds the same result. temporary
        // is cleared once per rotation.
        unblurred.ClearTargets();
        for (int L = 0; L < passCount; L++)
        {
            float a = L * psi;

            // rotate the pass
            Texture2D unBlurredRotated = RenderRotated(texture, -a, centre);
            Texture2D blurredRotated = blurred.Blur(unBlurredRotated);

            // The angle as a fraction of a half turn, equal to L / passCount: 0.25 for L 1 of 4.
            param.SetValue(MathHelper.ToDegrees(a) / 180f);
            temporary.ClearTargets();

            // Inclusive range: 180 samples starting at 45 run 136 times, and none run if
            // sampleStart exceeds the count. The count is read from the effect on every iteration.
            for (int i = sampleStart; i <= GetSampleCount(); i++)
            {
                // sample level
                Vector2 CP = new Vector2(i);
                // X is the level and Y its spread, rounded up: i 45 with a spread of 2 gives (45,
                // 90).
                CP.Y = (float)Math.Ceiling((double)spreadFactor * i);
                blurSigma.SetValue(CP);
                // One level per four samples, rounded up: i 45 gives 12.
                sampleLevel.SetValue((float)Math.Ceiling(i / 4.0));

                Texture2D sample = base.Apply(blurredRotated);
                temporary.Apply(sample);
            }

            // rotate the pass back
            Texture2D bluredTemporary = RenderRotated(temporary.Result, a, centre);
            unblurred.Apply(bluredTemporary);

            // When DEBUG_RADIAL_BLUR is defined, draws and presents the running result after every
            // rotation, leaving the back buffer as the render target.
#if DEBUG_RADIAL_BLUR
            TemporaryBlurRender(unblurred.Result);
#endif
        }

        return unblurred.Result;
    }

    /// <summary>
    /// Blur rendering used for debugging.
    /// </summary>
    /// <param name="texture">Texture to render</param>
    private void TemporaryBlurRender(Texture2D texture)
    {
        device.SetRenderTarget(0, (RenderTarget2D)null);
        device.Clear(Color.BlueViolet);
        spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);

        spriteBatch.Draw(texture, Vector2.Zero, Color.White);
        spriteBatch.End();
        device.Present();
    }

    /// <summary>
    /// Rotates the specified texture by the specified angle
    /// </summary>
    /// <param name="texture">The texture.</param>
    /// <param name="angle">The angle.</param>
    /// <param name="centre">The centre.</param>
    /// <returns>The rotated texture</returns>
    protected Texture2D RenderRotated(Texture2D texture, float angle, Vector2 centre)
    {
        // Draws into this pass's own target, so the returned texture is valid only until the next
        // draw into that target.
        device.SetRenderTarget(0, target);
        device.Clear(Color.TransparentBlack);

        spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
        // Placing both position and origin at the centre rotates about the image centre. Corners
        // rotated out are clipped, and uncovered areas stay transparent black.
        spriteBatch.Draw(texture, centre, null, Color.White, angle, centre, 1f, SpriteEffects.None, 0f);

        spriteBatch.End();
        // The target is unset before GetTexture so that its contents are resolved.
        device.SetRenderTarget(0, (RenderTarget2D)null);
        texture = target.GetTexture();

        return texture;
    }
}
