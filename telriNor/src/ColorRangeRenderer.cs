using System;
using Microsoft.Xna.Framework.Graphics;

public sealed class ColorRangeRenderer
{
    private Color[] colors;
    private PaletteTexture poseIO;
    private ColorBinding poseUp;
    private ColorBinding poseDown;
    private float gamma;
    public ColorRangeRenderer(Color[] colors)
    {
        this.colors = colors;
    }
    public float GetProgress()
    {
        return this.gamma;
    }
    public void SetProgress(float value)
    {
        this.gamma = value;
    }
    /// <summary>
    /// Must run before Apply, which uses all three.
    /// </summary>
    public void Initialize(PaletteTexture poseIO, ColorBinding up, ColorBinding down)
    {
        this.poseIO = poseIO;
        this.poseUp = up;
        this.poseDown = down;
    }
    public void Apply()
    {
        // Maps progress -1..1 to a split point 0..Length. With 10 colours, 0 gives 5 up and 5
        // down. With 5 colours, 2.5 rounds to even, giving 2 up and 3 down.
        int blendPoint = (int)Math.Round((this.gamma + 1f) * 0.5f * this.colors.Length);
        for (int i = 0; i < blendPoint; i++)
        {
            this.poseIO.SetPaletteColor(this.colors[i], this.poseUp.ResolveColor());
        }
        for (int j = blendPoint; j < this.colors.Length; j++)
        {
            this.poseIO.SetPaletteColor(this.colors[j], this.poseDown.ResolveColor());
        }
    }
}
