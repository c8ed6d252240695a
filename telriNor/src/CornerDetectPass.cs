using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Provides the effect <see cref="CornerDetectPass"/>; an effect for detecting distinct feature points in a texture.
/// </summary>
/// <remarks>
/// The detected points can be drawn as sprites onto the render target.
/// </remarks>
public sealed class CornerDetectPass : EffectPass2
{
    /// <summary>
    /// The pass producing the first downsampled texture
    /// </summary>
    private EffectPass2 normalMap;

    /// <summary>
    /// The texel rescale factor read from the effect
    /// </summary>
    private Vector2 texelRescale;

    /// <summary>
    /// The texel size
    /// </summary>
    private Vector2 texelKernelOffset;

    /// <summary>
    /// The texture produced by the first pass.
    /// </summary>
    private Texture2D textureNormal1;

    /// <summary>
    /// The texture produced by this pass
    /// </summary>
    private Texture2D textureNormal2;

    /// <summary>
    /// The edge data
    /// </summary>
    private List<PointSample> edgeData;

    /// <summary>
    /// The maximum diference between normals for the edges to be considered visually close
    /// </summary>
    private float maxNormalDifference = 0.1f;

    /// <summary>
    /// The radius within which edge points are considered visually close
    /// </summary>
    private float closenessRadius;

    /// <summary>
    /// The sprite batch used to draw the points
    /// </summary>
    private SpriteBatch spriteBatch;

    /// <summary>
    /// The region of the source that is searched for points
    /// </summary>
    public Rectangle sourceBounds;

    /// <summary>
    /// Initializes a new instance of the <see cref="CornerDetectPass"/> class.
    /// </summary>
    /// <param name="device">The game device.</param>
    /// <param name="screenWidth">Width of the screen.</param>
    /// <param name="screenHeight">Height of the screen.</param>
    public CornerDetectPass(GraphicsDevice device, int screenWidth, int screenHeight)
        : base(device, StringLookup.LoadString(-1634234764), SurfaceFormat.Vector4, screenWidth, screenHeight)
    {
        spriteBatch = new SpriteBatch(device);
        normalMap = new EffectPass2(device, StringLookup.LoadString(-1634234811), SurfaceFormat.Vector4, screenWidth, screenHeight);

        // Downsampling factor of the pass. The output size below divides the screen by this factor
        // after truncating it to int, so each component must be at least 1.
        texelRescale = effect.Parameters[StringLookup.LoadString(-1634234595)].GetValueVector2();

        // Size of one full-resolution texel in texture coordinates: a width of 1280 gives 1/1280.
        texelKernelOffset.X = 1.0f / screenWidth;
        texelKernelOffset.Y = 1.0f / screenHeight;

        // Points closer than half a downsampled texel count as visually close: a rescale of 4
        // gives a radius of 2 pixels.
        closenessRadius = texelRescale.X / 2f;

        sourceBounds = new Rectangle(0, 0, screenWidth, screenHeight);
        // Example: 1280x720 with a rescale of (4, 4) gives a 320x180 output.
        bounds = new Rectangle(0, 0, screenWidth / (int)texelRescale.X, screenHeight / (int)texelRescale.Y);
        // PreserveContents keeps the target's pixels when the render target is switched away and
        // back.
        target = new RenderTarget2D(device, bounds.Width, bounds.Height, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
    }

    /// <summary>
    /// Gets the texture produced by the first pass.
    /// </summary>
    /// <returns>A 32-bit floating point per channel texture.</returns>
    public Texture2D GetOutputTexture()
    {
        // Null until Apply has run. Afterwards it holds the first pass's output from the most
        // recent call.
        return textureNormal1;
    }

    /// <summary>
    /// Gets the texture produced by this pass.
    /// </summary>
    /// <returns>A 32-bit floating point per channel texture.</returns>
    public Texture2D GetProcessedTexture()
    {
        return textureNormal2;
    }

    public override Texture2D Apply(Texture2D texture)
    {
        textureNormal1 = normalMap.Apply(texture);
        // This pass runs on the first pass's output, so the order matters. The cast requires the
        // returned texture to be a TextureSurface.
        textureNormal2 = ProcessSource((TextureSurface)textureNormal1);
        return textureNormal2;
    }

    /// <summary>
    /// Viewport for loading edge points
    /// </summary>
    private Rectangle edgeViewport()
    {
        // Maps sourceBounds into output texels. The origin is floored and the size ceiled so that
        // partly covered texels are read. Example: X 5 and width 10 with a rescale of 4 give X 1
        // and width 3.
        return new Rectangle
        {
            X = (int)Math.Floor(sourceBounds.X / texelRescale.X),
            Y = (int)Math.Floor(sourceBounds.Y / texelRescale.Y),
            Width = (int)Math.Ceiling(sourceBounds.Width / texelRescale.X),
            Height = (int)Math.Ceiling(sourceBounds.Height / texelRescale.Y)
        };
    }

    /// <summary>
    /// Identifies up to the specified number of key points that represent visually distinct features within the
    /// texture provided.
    /// </summary>
    /// <param name="texture">The source texture.</param>
    /// <param name="count">Number of points to find.</param>
    /// <returns>Values representing at most <paramref name="count"/> visually distinct points.</returns>
    public List<PointSample> DetectCorners(Texture2D texture, int count)
    {
        textureNormal2 = Apply(texture);

        Rectangle rect = edgeViewport();
        // Clamp the region into the output texture so GetData never reads outside it.
        if (rect.X < 0) rect.X = 0;
        if (rect.Y < 0) rect.Y = 0;
        if (rect.Right >= textureNormal2.Width) rect.Width = textureNormal2.Width - rect.X;
        if (rect.Bottom >= textureNormal2.Height) rect.Height = textureNormal2.Height - rect.Y;

        Vector4[] data = new Vector4[rect.Width * rect.Height];
        // Reading back waits for the GPU to finish rendering the pass.
        textureNormal2.GetData<Vector4>(0, rect, data, 0, data.Length);

        List<Vector4> sorted = new List<Vector4>(data);
        data = null;

        // Ordered by DescendingWComparer. RemoveRange keeps only the first count entries in that
        // order.
        sorted.Sort(new DescendingWComparer());

        // A count above the number of texels keeps them all. A negative count makes RemoveRange
        // throw.
        if (count > sorted.Count)
            count = sorted.Count;

        sorted.RemoveRange(count, sorted.Count - count);

        edgeData = new List<PointSample>(sorted.Count);

        Vector4[] pointData = new Vector4[1];

        foreach (Vector4 e in sorted)
        {
            // Only texels whose X and Y lie strictly inside (0, 1) become points. Zero texels are
            // skipped, so fewer than count points may come back.
            if (e.X > 0 && e.X < 1 && e.Y > 0 && e.Y < 1)
            {
                PointSample point = new PointSample();
                // X and Y are normalised and scaled to source pixels: 0.25 on a 1280-wide texture
                // gives 320.
                point.Offset = new Vector2(e.X * texture.Width, e.Y * texture.Height);

                Rectangle v = new Rectangle(0, 0, 1, 1);
                v.X = (int)point.Offset.X;
                v.Y = (int)point.Offset.Y;
                // Reads the single source texel under the point. The Vector4 element type must
                // match the texel size of the source texture's format.
                texture.GetData(0, v, pointData, 0, 1);
                point.Tint = pointData[0];

                edgeData.Add(point);
            }
        }

        // Suppression runs over the full list only after every candidate has been added.
        SuppressNearbyCorners();

        return edgeData;
    }

    /// <summary>
    /// Removes the key points that are within <see cref="closenessRadius"/> of each other
    /// and where their normal difference is below <see cref="maxNormalDifference"/>.
    /// </summary>
    protected void SuppressNearbyCorners()
    {
        // Points to drop are gathered first and removed after the loops, so the indices stay valid
        // while scanning.
        List<PointSample> points = new List<PointSample>();

        for (int i = 0; i < edgeData.Count; i++)
        {
            // Every pair is visited in both orders, so a point can be listed more than once.
            for (int j = 0; j < edgeData.Count; j++)
            {
                if (i != j)
                {
                    Vector2 closeness = edgeData[i].Offset - edgeData[j].Offset;
                    // The difference is absolute, so the test is symmetric: (i, j) passes
                    // exactly when (j, i) does.
                    float normalDifference = Math.Abs(edgeData[i].Tint.Z - edgeData[j].Tint.Z);

                    // When both offset lengths are equal, each visit picks the other point, so
                    // both points can be removed.
                    if (closeness.Length() < closenessRadius && normalDifference < maxNormalDifference)
                    {
                        // remove the point nearest the top left of the image
                        if (edgeData[i].Offset.Length() < edgeData[j].Offset.Length())
                            points.Add(edgeData[i]);
                        else
                            points.Add(edgeData[j]);
                    }
                }
            }
        }

        // A point listed several times is removed once per entry. List.Remove returns false once
        // nothing equal is left.
        foreach (PointSample point in points)
            edgeData.Remove(point);
    }

    #region Render Anchors

    private Texture2D anchor;

    /// <summary>
    /// Draws the key points as rotated, semi-transparent sprites.
    /// </summary>
    public void DrawCorners()
    {
        // lazy load the sprite
        if (anchor == null)
            anchor = CreateAnchor();
        // SaveState restores the device state on End, so this draw leaves the settings of other
        // passes intact.
        spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);

        // Requires DetectCorners to have run. With no points, the loop body and its read of
        // edgeData[0] are skipped.
        for (int i = 0; i < edgeData.Count; i++)
        {
            PointSample edge = edgeData[i];

            // rotation based on normal
            float r = MathHelper.ToRadians(180f * edge.Tint.Z);

            // colouration relative to the first point. The first point is the brightest.
            byte alpha = (byte)((edge.Tint.W / edgeData[0].Tint.W) * 255d);
            // Alpha is W relative to the first point: 0.5 against 1.0 gives 127. The anchor's own
            // alpha of 128 multiplies this, so the strongest point draws at about half opacity.
            Color col = new Color(255, 000, 000, alpha);

            // size depends on the point's values
            Vector2 t;
            // X and Y scale the output target size: 0.5 of a 320-wide target gives 160 pixels.
            t.X = edge.Tint.X * target.Width;
            t.Y = edge.Tint.Y * target.Height;
            // A centre origin makes the sprite rotate about the point and sit centred on it.
            Vector2 origin = new Vector2(t.X / 2, t.Y / 2);

            // Crops the 300x300 anchor to the sprite size.
            Rectangle view = new Rectangle(0, 0, (int)t.X, (int)t.Y);

            // Offset is in source-texture pixels, drawn at scale 1.
            spriteBatch.Draw(anchor, edge.Offset, view, col, r, origin, 1f, SpriteEffects.None, 0f);
        }

        spriteBatch.End();
    }

    /// <summary>
    /// Creates the anchor sprite, a semi-transparent white square.
    /// </summary>
    /// <returns>The sprite texture.</returns>
    private Texture2D CreateAnchor()
    {
        // Built once by the lazy check in DrawCorners and kept for later draws.
        Texture2D sprite = new Texture2D(device, 300, 300, 0, TextureUsage.None, SurfaceFormat.Color);

        Color[] outer = new Color[sprite.Width * sprite.Height];
        for (int i = 0; i < outer.Length; i++)
            outer[i] = new Color(255, 255, 255, 128);

        sprite.SetData<Color>(outer);
        return sprite;
    }

    #endregion Render Anchors
}
