/*
 * Prepares a shared effect for tiled rendering and runs it in one of three modes. The constructor
 * writes tile counts, a width-derived step and two texel offsets into shader parameters once. It
 * also resolves a primary and a scaled technique from one of two name pairs. Each render call
 * selects a technique and delegates drawing to the base class, through Apply or ApplyTiles. The
 * input texture is set only by SetTexture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class BlurEffectPass : TiledRenderTarget2
{
    private EffectParameter textureParameter;
    private EffectParameter scaleParameter;
    private EffectTechnique primaryTechnique;
    private EffectTechnique scaledTechnique;
    private Microsoft.Xna.Framework.Vector2 pixelOffset;
    private Microsoft.Xna.Framework.Vector2 halfPixelOffset;

    public BlurEffectPass(GraphicsDevice device, string effectName, SurfaceFormat format, int width, int height, int tilesX, int tilesY, bool useAlternateTechniques) : base(device, effectName, format, width, height, tilesX, tilesY)
    {
        this.effect.Parameters[StringLookup.LoadString(-1634234668)].SetValue(tilesX);
        this.effect.Parameters[StringLookup.LoadString(-1634236122)].SetValue(tilesY);
        float halfWidth = ((float) width) / 2f;
        // Equals -1/width, e.g. width 256 gives -0.00390625.
        float step = -0.5f / halfWidth;
        this.effect.Parameters[StringLookup.LoadString(-1634236115)].SetValue(step);
        // Half a texel of the whole tiled surface in texture coordinates, e.g. width 256 across 2
        // tiles gives 0.5/512, about 0.000977.
        this.pixelOffset = new Microsoft.Xna.Framework.Vector2((float) (0.5 / ((double) (width * tilesX))), (float) (0.5 / ((double) (height * tilesY))));
        this.effect.Parameters[StringLookup.LoadString(-1634234743)].SetValue(this.pixelOffset);
        // A quarter texel, half of pixelOffset.
        this.halfPixelOffset = this.pixelOffset * 0.5f;
        this.effect.Parameters[StringLookup.LoadString(-1634236097)].SetValue(this.halfPixelOffset);
        // Parameters are cached here so the per-call methods set values without name lookups.
        this.textureParameter = this.effect.Parameters[StringLookup.LoadString(-1634236151)];
        this.scaleParameter = this.effect.Parameters[StringLookup.LoadString(-1634236052)];
        // The flag chooses which name pair supplies the two techniques; the other pair is never
        // looked up.
        if (useAlternateTechniques)
        {
            this.primaryTechnique = this.effect.Techniques[StringLookup.LoadString(-1634236035)];
            this.scaledTechnique = this.effect.Techniques[StringLookup.LoadString(-1634236075)];
        }
        else
        {
            this.primaryTechnique = this.effect.Techniques[StringLookup.LoadString(-1634235985)];
            this.scaledTechnique = this.effect.Techniques[StringLookup.LoadString(-1634235975)];
        }
    }

    public void SetTexture(Texture2D texture)
    {
        this.textureParameter.SetValue(texture);
    }

    public RenderTarget2D RenderPrimaryPass(TextureSurface surface, int index)
    {
        // The technique is set on every call because all three render methods share one effect,
        // and the last choice would otherwise persist.
        this.effect.CurrentTechnique = this.primaryTechnique;
        return base.Apply(surface, null, null, index);
    }

    public RenderTarget2D RenderScaledPass(TextureSurface surface, int index, float scale)
    {
        this.effect.CurrentTechnique = this.scaledTechnique;
        // The scale is stored before Apply so the draw sees it; other passes leave it in the
        // effect unchanged.
        this.scaleParameter.SetValue(scale);
        return base.Apply(surface, null, null, index);
    }

    public RenderTarget2D RenderSecondaryPass(TextureSurface surface, int index)
    {
        this.effect.CurrentTechnique = this.primaryTechnique;
        // Uses the primary technique like RenderPrimaryPass but draws through ApplyTiles with
        // false instead of Apply.
        return base.ApplyTiles(surface, null, null, index, false);
    }
}
