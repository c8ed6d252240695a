/*
 * Finds the texel with the largest X channel in a texture, in two passes. Find stores the source,
 * passes it through the base class's ProcessSource to get a reduced resultTexture, and scans that
 * on the CPU for a coarse peak. It then scales the coarse position by downv into source
 * coordinates and searches the matching downv-sized block of the source for the exact texel. The
 * getters report only what the last Find computed; before any Find, resultTexture is null and the
 * peak is zero.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class BrightestPixelFinder : PostProcessEffect
{
    protected Texture2D sourceTexture;
    protected Texture2D resultTexture;
    protected Vector2 peakPosition;
    protected Vector4 peakValue;
    private Vector2 downv;

    public BrightestPixelFinder(GraphicsDevice device, int width, int height)
        : base(device, "BundleData", SurfaceFormat.Vector4, width, height)
    {
        this.device = device;
        device.SetRenderTarget(0, null);

        // downv is the reduction factor per axis, read from the effect's downV parameter. dStep is
        // one source texel in texture coordinates, so 640x480 gives (1/640, 1/480).
        downv = effect.Parameters["downV"].GetValueVector2();
        Vector2 imgdim = new Vector2(width, height);
        Vector2 dstep = new Vector2(1.0f / imgdim.X, 1.0f / imgdim.Y);
        effect.Parameters["dStep"].SetValue(dstep);

        // The target size uses integer division, so 642x480 with downV (4,4) gives 160x120 and the
        // leftover columns are dropped.
        bounds = new Rectangle(0, 0, width / (int)downv.X, height / (int)downv.Y);
        target = new RenderTarget2D(device, bounds.Width, bounds.Height, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        resultTexture = null;
        peakPosition = new Vector2();
    }

    public Texture2D GetResultTexture()
    {
        return resultTexture;
    }

    public Vector2 GetPeakPosition()
    {
        return peakPosition;
    }

    public Vector4 GetPeakValue()
    {
        return peakValue;
    }

    private Texture2D MakeCopy(Texture2D src)
    {
        return ProcessSource((TextureSurface)src);
    }


    public Vector4 Find(Texture2D src)
    {
        sourceTexture = src;
        UpdateResult(src);
        return CalculateFrameLocation();
    }

    private void UpdateResult(Texture2D src)
    {
        resultTexture = MakeCopy(src);
    }

    private Vector4 CalculateFrameLocation()
    {
        peakValue = new Vector4(0);
        peakPosition = new Vector2(0, 0);
        Vector4[] texels = new Vector4[resultTexture.Width * resultTexture.Height];
        resultTexture.GetData(texels);
        Vector4 p;
        for (int j = 0; j < resultTexture.Height; j++)
        {
            for (int i = 0; i < resultTexture.Width; i++)
            {
                // This is a row-major scan where only a strictly larger X replaces the peak. Ties
                // keep the first texel, and if no X is above zero the peak stays at (0,0) with
                // value zero.
                p = texels[resultTexture.Width * j + i];
                if (p.X > peakValue.X)
                {
                    peakValue = p;
                    peakPosition = new Vector2(i, j);
                }
            }
        }

        // Scaling must come before RefineFrameLocation, which reads the source at peakPosition. A
        // coarse peak at (10,5) with downv (4,4) becomes (40,20), then the refinement adds the
        // block offset (0 to 3 per axis), or (0,0) if no texel in the block has X above zero.
        peakPosition = downv * peakPosition;
        peakPosition += RefineFrameLocation();
        return peakValue;
    }

    private Vector2 RefineFrameLocation()
    {
        Vector4 max = new Vector4(0);
        Vector2 location = new Vector2(0, 0);
        int count = (int)(downv.X * downv.Y);
        Vector4[] texels = new Vector4[count];
        sourceTexture.GetData(0, new Rectangle((int)peakPosition.X, (int)peakPosition.Y, (int)downv.X, (int)downv.Y), texels, 0, count);
        Vector4 p;
        for (int j = 0; j < downv.Y; j++)
        {
            for (int i = 0; i < downv.X; i++)
            {
                p = texels[(int)downv.X * j + i];
                if (p.X > max.X)
                {
                    max = p;
                    location = new Vector2(i, j);
                }
            }
        }

        return location;
    }
}
