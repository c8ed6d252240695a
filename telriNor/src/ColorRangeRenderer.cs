/*
 * Splits a palette's color list at a point set by progress: entries before the split take the up
 * binding's resolved color, and the rest take the down binding's. Initialize must run before
 * Apply.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

public sealed class ColorRangeRenderer
{
    private Color[] colors;
    private PaletteTexture palette;
    private ColorBinding upColor;
    private ColorBinding downColor;
    private float progress;
    public ColorRangeRenderer(Color[] colors)
    {
        this.colors = colors;
    }
    public float GetProgress()
    {
        return this.progress;
    }
    public void SetProgress(float value)
    {
        this.progress = value;
    }
    public void Initialize(PaletteTexture palette, ColorBinding up, ColorBinding down)
    {
        this.palette = palette;
        this.upColor = up;
        this.downColor = down;
    }
    public void Apply()
    {
        // Maps progress -1..1 onto 0..Length; for example, progress 0 with 10 colors gives 5.
        // Math.Round rounds halves to even, so progress 0 with 5 colors gives 2.
        int blendPoint = (int)Math.Round((this.progress + 1f) * 0.5f * this.colors.Length);
        for (int i = 0; i < blendPoint; i++)
        {
            this.palette.SetPaletteColor(this.colors[i], this.upColor.ResolveColor());
        }
        for (int j = blendPoint; j < this.colors.Length; j++)
        {
            this.palette.SetPaletteColor(this.colors[j], this.downColor.ResolveColor());
        }
    }
}
