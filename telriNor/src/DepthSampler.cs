/*
 * Samples two textures into a short-valued depth grid that matches a viewing camera's resolution
 * and field of view. For each texture, SampleDepths runs a temporary DepthEffect with a camera
 * copy at the origin. It reads back one Vector4 per pixel and stores each Z as a filtered, scaled
 * short.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;

internal sealed class DepthSampler
{
    public DepthSampler(Camera viewingCamera)
    {
        // Cloning lets the position and rotation reset leave the caller's camera untouched, so
        // sampling happens in the camera's own frame.
        this.vc = viewingCamera.Clone();
        this.vc.Position = Vector3.Zero;
        this.vc.Rotation = Quaternion.Identity;

        this.depthMap = new DepthMap(
                viewingCamera.ResolutionWidth,
                viewingCamera.ResolutionHeight,
                viewingCamera.HorizontalFieldOfViewInDegrees,
                viewingCamera.VerticalFieldOfViewInDegrees);

        // The array length equals the grid's pixel count, which is also the size of the
        // DepthEffect target read back into it.
        this.projectedPoints = new Vector4[this.depthMap.Width * this.depthMap.Height];
        this.projectedPoints2 = new Vector4[this.projectedPoints.Length];
    }

    public DepthMap GetGrid()
    {
        return this.depthMap;
    }

    public void SampleDepths(
        Texture2D renderTarget2D,
        Texture2D renderTarget2D2,
        GraphicsDevice graphicsDevice)
    {
        using (DepthEffect projector = new DepthEffect(graphicsDevice, this.depthMap.Width, this.depthMap.Height))
        {
            projector.ApplyCamera(renderTarget2D, this.vc);
            // Each readback must happen before the next ApplyCamera, which renders into the same
            // target. Both must finish before the effect is disposed.
            projector.GetTarget().GetTexture().GetData<Vector4>(this.projectedPoints);

            projector.ApplyCamera(renderTarget2D2, this.vc);
            projector.GetTarget().GetTexture().GetData<Vector4>(this.projectedPoints2);
        }

        for (int i = 0; i < this.depthMap.Depths.Length; i++)
        {
            this.depthMap.Depths[i] = makeStorageCompatibleSingle(this.projectedPoints[i].Z);
            this.depthMap.Deviations[i] = makeStorageCompatibleSingle(this.projectedPoints2[i].Z);
        }
    }

    /// <summary>
    /// Keeps only values with -6 &lt; original &lt; -0.5 and scales them by 1000; anything else,
    /// NaN included, becomes 0. For example, -2.5 gives -2500, while -0.4 and -7 give 0. The kept
    /// range always fits in a short.
    /// </summary>
    private static short makeStorageCompatibleSingle(float original)
    {
        if (!(-original > 0.5f))
        {
            return 0;
        }
        else if (!(-original < 6f))
        {
            return 0;
        }

        return (short)(original * 1000f);
    }

    private readonly DepthMap depthMap;
    private readonly Camera vc;
    private readonly Vector4[] projectedPoints;
    private readonly Vector4[] projectedPoints2;
}
