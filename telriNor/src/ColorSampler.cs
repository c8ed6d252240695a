using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using telriNor;

/// <summary>
/// Blurs a frame, runs an effect on it, finds the brightest pixel, and averages the colour in a
/// square placed at that peak.
/// </summary>
public sealed class ColorSampler : IDisposable
{
    protected Rectangle bounds;
    protected Microsoft.Xna.Framework.Graphics.EffectParameter heightParameter;
    private float _rad;
    private SummedAreaFilter _filter;
    private Texture2D _texture;
    private EffectPass2 _effect;
    private Texture2D _finalTexture;
    private BrightestPixelFinder _finder;
    private GraphicsDevice _graphics;
    private Color _color;

    public ColorSampler(GraphicsDevice device, int width, int height)
    {
        _graphics = device;
        device.SetRenderTarget(0, null);

        bounds = new Rectangle(0, 0, width, height);

        _filter = new SummedAreaFilter(device, SurfaceFormat.Vector4, bounds.Width, bounds.Height);
        _effect = new EffectPass2(device, StringLookup.LoadString(-1634236337), SurfaceFormat.Vector4, bounds.Width, bounds.Height);
        heightParameter = _effect.GetEffect().Parameters[StringLookup.LoadString(-1634236250)];
        heightParameter.SetValue(bounds.Height / 2);
        // _rad is read back from the effect after being set to half the height.
        _rad = heightParameter.GetValueSingle();
        _finder = new BrightestPixelFinder(device, bounds.Width, bounds.Height);

        _color = Color.White;
    }

    public Texture2D GetResultTexture()
    {
        return _finalTexture;
    }

    public Texture2D GetStatsTexture()
    {
        return _finder.GetResultTexture();
    }

    public Texture2D GetSourceTexture()
    {
        return _texture;
    }

    public float GetCenterX()
    {
        return _finder.GetPeakValue().X;
    }

    public Color GetSampledColor()
    {
        return _color;
    }

    public Rectangle Sample(Texture2D tex)
    {
        _texture = _filter.Blur(tex);
        _finalTexture = _effect.Apply(_texture);
        Vector4 clipspacePos = _finder.Find(_finalTexture);

        float clipDelta = clipspacePos.W;
        Vector2 texPos = _finder.GetPeakPosition();
        // The square side is the peak's W scaled by _rad; for example, W 0.25 with _rad 240 gives
        // 60 px.
        float newRad = clipDelta * _rad;
        // Raising X to at least newRad keeps the left edge, X − newRad/2, at or beyond newRad/2.
        if (texPos.X < newRad)
            texPos.X = newRad;
        if (texPos.Y < 0)
            texPos.Y = 0;

        // The square is centred horizontally on the peak and extends downward from it.
        bounds.X = (int)(texPos.X - newRad / 2);
        bounds.Y = (int)(texPos.Y);
        bounds.Width = (int)newRad;
        bounds.Height = (int)newRad;
        _color = GetTexelValueAt(bounds);

        return bounds;
    }

    // computes the average color of the rectangle from the summed-area texture
    private Color GetTexelValueAt(Rectangle r)
    {
        // use 5px on all sides to be safe..
        r.X += 5;
        r.Y += 5;
        r.Width -= 10;
        r.Height -= 10;

        // These are summed-area corners: p1+p4−p2−p3 is the sum inside the rectangle, and dividing
        // by its area gives the mean. A 60 px square, inset to 50×50, divides by 2500; a side of
        // 10 px or less gives zero or negative area.
        var p1 = GetColorAt(r.X, r.Y);
        var p2 = GetColorAt(r.X + r.Width, r.Y);
        var p3 = GetColorAt(r.X, r.Y + r.Height);
        var p4 = GetColorAt(r.X + r.Width, r.Y + r.Height);

        var cc = (p1 + p4 - p3 - p2);

        var dd = cc / (float)(r.Width * r.Height);

        return new Color(dd);
    }


    // a heavy operation....
    private Vector4 GetColorAt(int x, int y)
    {
        // Clamping makes corners outside the texture read edge texels.
        if (x < 0)
            x = 0;
        if (y < 0)
            y = 0;
        if (x >= _texture.Width)
            x = _texture.Width - 1;
        if (y >= _texture.Height)
            y = _texture.Height - 1;

        var getPixel = new Vector4[1];
        // Reads one texel back from the GPU per call, four per sample.
        _texture.GetData<Vector4>(0, new Rectangle(x, y, 1, 1), getPixel, 0, 1);
        return getPixel[0];
    }

    public void Dispose()
    {
        _filter.Dispose();
        _effect.Dispose();
        _finder.Dispose();
    }
}
