/*
 * Finds a marker's peak near a given point in one-fifth pixel steps. An 11 by 11 search window
 * around the point is rendered into a 55 by 55 area through this pass's shader, which has the
 * Gaussian kernel texture bound, and the brightest texel of the result is mapped back. LocatePeak
 * sets the windows that the getters and ProcessCurrentTexture then reuse. Positions go in and come
 * out in the width-by-height space given to the constructor.
 */
#region Using Directives

using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

#endregion

/// <summary>
/// Locates the peak of a marker's response around a given position
/// </summary>
public sealed class MarkerPeakLocator
    : EffectPass2
{
    #region Public Fields
    /// <summary>
    /// Size of the weighting kernel in pixels
    /// </summary>
    public static readonly int KernelSize = 11;

    /// <summary>
    /// Texture, containing Gaussian weights
    /// </summary>
    public readonly Texture2D KernelTexture;
    #endregion

    #region Private Fields
    Rectangle _searchWindow;
    Rectangle _expandedWindow;

    readonly int _blurKernelSize;
    /// <summary>
    /// Reference resolution of the positions passed to LocatePeak; a texture of another width is
    /// handled by scaling into its pixels.
    /// </summary>
    readonly int _width;
    readonly int _height;

    EffectPass2 _drawReductionBatch;
    #endregion

    #region Constructors and Internals
    // 5 times kernel size
    /// <summary>
    /// Initializes an object of class MarkerPeakLocator
    /// </summary>
    public MarkerPeakLocator(
        GraphicsDevice device, SurfaceFormat surfaceFormat,
        int width, int height)
        : base(device, @"reprojectionReductionBatch",
        surfaceFormat, 5 * KernelSize, 5 * KernelSize)
    {
        _width = width;
        _height = height;

        var blurKernelParameter = effect.Parameters[@"blur_kernel"];
        Vector2 textureCoordinatesStep = new Vector2(
            1f / width, 1f / height);
        sizeParameter.SetValue(textureCoordinatesStep);

        #region Initialize Gaussian Blur Texture
        _blurKernelSize = KernelSize;
        KernelTexture = new Texture2D(device,
            _blurKernelSize, _blurKernelSize,
            1, TextureUsage.None, SurfaceFormat.Vector4);
        Vector4[] blurWeights = new Vector4[
            _blurKernelSize * _blurKernelSize];
        for (int row = 0; row < _blurKernelSize; row++)
        {
            // Maps each texel centre to [-1, 1]: for 11 texels, row 0 gives (0.5/11)*2-1 ≈ -0.909
            // and row 5 gives 0.
            float y = row;
            y += 0.5f;
            y /= _blurKernelSize;
            y *= 2;
            y -= 1;
            for (int col = 0; col < _blurKernelSize; col++)
            {
                int index = row * _blurKernelSize + col;
                float x = col;
                x += 0.5f;
                x /= _blurKernelSize;
                x *= 2;
                x -= 1;
                float radiusSquared = x * x + y * y;
                // exp(-π r²) is 1 at the centre and about 0.0056 at a corner, where r² ≈ 2 *
                // 0.909²; the same weight fills all four channels.
                double weight = System.Math.Exp(-Math.PI * (radiusSquared));
                blurWeights[index] = new Vector4((float) weight);
            }
        }
        KernelTexture.SetData(blurWeights);

        blurKernelParameter.SetValue(KernelTexture);
        #endregion

        _drawReductionBatch = new EffectPass2
         (device, @"markerReductionDraw",
         SurfaceFormat.Vector4, width, height);
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Area of the source texture examined by the last search
    /// </summary>
    public Rectangle GetSearchWindow()
    {
        return _searchWindow;
    }

    /// <summary>
    /// Enlarged area the search window is rendered to
    /// </summary>
    public Rectangle GetExpandedWindow()
    {
        return _expandedWindow;
    }

    /// <summary>
    /// Processes the current output with the drawing batch
    /// </summary>
    public Texture2D ProcessCurrentTexture()
    {
        // Reuses the windows from the last LocatePeak, with the search and expanded windows passed
        // in the opposite order to that call; before any LocatePeak both are empty rectangles.
        Texture2D current = target.GetTexture();
        return _drawReductionBatch.ProcessTextureRegion(current, _searchWindow, _expandedWindow);
    }

    /// <summary>
    /// Finds the strongest response near the given position
    /// </summary>
    public Vector2 LocatePeak(Texture2D texture, Vector2 position)
    {
        // Converts from the reference resolution into pixels of this texture, e.g. a 1280-wide
        // texture with width 640 gives scale 2, so position 100 becomes 200.
        float scale = (float) texture.Width / _width;
        position *= scale;

        _searchWindow.Width = _blurKernelSize;
        _searchWindow.Height = _blurKernelSize;
        // Integer division and truncation centre the 11-pixel window: position 200 gives X = 195,
        // covering 195 to 205.
        _searchWindow.X = (int) position.X - _searchWindow.Width / 2;
        _searchWindow.Y = (int) position.Y - _searchWindow.Height / 2;

        _expandedWindow.Width = 5 * _searchWindow.Width;
        _expandedWindow.Height = 5 * _searchWindow.Height;
        // The expanded window always starts at the origin and is 55 by 55, matching the size given
        // to the base pass.
        _expandedWindow.X = 0;
        _expandedWindow.Y = 0;

        Texture2D processed = ProcessTextureRegion(texture, _expandedWindow, _searchWindow);
        // Dividing by 5 turns the enlarged grid back into search window pixels; continuing the
        // example, a maximum at (27, 27) gives 5.4, then 200.4 after adding the window origin,
        // then 100.2 after dividing by scale.
        Vector2 peak = FindMaximum(processed, _expandedWindow) / 5f;
        peak.X += _searchWindow.X;
        peak.Y += _searchWindow.Y;
        return peak / scale;
    }
    #endregion

    #region Small Helpers
    /// <summary>
    /// Scans the texture row-major with area.Width as stride, so the texture should hold exactly
    /// area.Width by area.Height texels; Vector4 textures are read by their X channel, every other
    /// format as single floats.
    /// </summary>
    private static Vector2 FindMaximum(Texture2D texture, Rectangle area)
    {
        Vector2 peak = Vector2.Zero;
        int pixelsCount = area.Width * area.Height;

        if (texture.Format == SurfaceFormat.Vector4)
        {
            var pixels = new Vector4[pixelsCount];
            texture.GetData(pixels);
            // Starting at 0 with a strict comparison means only positive values count, the first
            // maximum in row-major order wins on ties, and an all-zero or negative texture returns
            // (0, 0).
            float best = 0;
            for (int row = 0; row < area.Height; row++)
            {
                for (int col = 0; col < area.Width; col++)
                {
                    float value = pixels[row * area.Width + col].X;
                    if (value > best)
                    {
                        best = value;
                        peak = new Vector2(col, row);
                    }
                }
            }
        }
        else
        {
            var pixels = new float[pixelsCount];
            texture.GetData(pixels);
            float best = 0;
            for (int row = 0; row < area.Height; row++)
            {
                for (int col = 0; col < area.Width; col++)
                {
                    float value = pixels[row * area.Width + col];
                    if (value > best)
                    {
                        best = value;
                        peak = new Vector2(col, row);
                    }
                }
            }
        }
        return peak;
    }
    #endregion
}
