/*
 * Renders a scene once per entry of a coordinate set into grid cells of an offscreen target,
 * combines each pass through a post-process target, and reads back one averaged number per entry.
 * ComputeProjection drives the order: clear the accumulation pipeline, RenderAllTiles to draw
 * passes of divider×divider2 entries, then AccumulateTiles to read back and average. Subclasses
 * supply RenderTile for a single entry. Optional primary and secondary frame textures are copied
 * into screen-sized targets and fed to every combine and to BuildFinalTexture, which returns a
 * screen-sized blended image.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;

public abstract class TiledRenderer
{
    protected Scene Scene;
    private readonly int screenWidth;
    private readonly int screenHeight;
    /// <summary>
    /// Grid columns and rows; both are 1, so each pass renders one entry into the whole target.
    /// </summary>
    private readonly int divider = 1;
    private readonly int divider2 = 1;
    private readonly int numberOfTargetsPerPass;
    private readonly RenderTarget2D sceneRenderTarget;
    private readonly DepthStencilBuffer depthBuffer;
    private readonly PostProcessTarget deferredTarget;
    private readonly string effectFileName;
    private Matrix uvScaleMatrix;
    private RenderTarget2D frameColorRenderTarget;
    private RenderTarget2D frameAlphaRenderTarget;
    private ScreenSpaceTileRenderer accumulationPipeline;
    protected TextureBlendEffect screenEffect;

    public TiledRenderer(Scene scene, int screenWidth, int screenHeight, string effectFileName)
    {
        this.Scene = scene;
        this.screenWidth = screenWidth;
        this.screenHeight = screenHeight;
        this.effectFileName = effectFileName;

        this.numberOfTargetsPerPass = this.divider * this.divider2;

        // Sized as the screen times the grid, so each cell viewport is exactly screen-sized.
        this.sceneRenderTarget = new RenderTarget2D(scene.GraphicsDevice,
                                             screenWidth * this.divider,
                                             screenHeight * this.divider2,
                                             1,
                                             SurfaceFormat.Color,
                                             scene.GraphicsDevice.PresentationParameters.MultiSampleType,
                                             scene.GraphicsDevice.PresentationParameters.MultiSampleQuality,
                                             RenderTargetUsage.PreserveContents);
        // Matches the scene target's size and multisampling; it is swapped onto the device only
        // while Render draws.
        this.depthBuffer = new DepthStencilBuffer(scene.GraphicsDevice,
                                           this.sceneRenderTarget.Width,
                                           this.sceneRenderTarget.Height,
                                           DepthFormat.Depth16,
                                           this.sceneRenderTarget.MultiSampleType,
                                           this.sceneRenderTarget.MultiSampleQuality);
        this.deferredTarget = new PostProcessTarget(scene.GraphicsDevice,
                                                   effectFileName,
                                                   SurfaceFormat.Single,
                                                   screenWidth,
                                                   screenHeight,
                                                   this.divider,
                                                   this.divider2);

        this.uvScaleMatrix = Matrix.CreateScale(1f / this.divider, 1f / this.divider2, 1f);

        this.accumulationPipeline = new ScreenSpaceTileRenderer(
            scene.GraphicsDevice, effectFileName, 1024, SurfaceFormat.Single,
            this.deferredTarget.GetWidth(), this.deferredTarget.GetHeight(), this.deferredTarget.GetTileCount());

        this.screenEffect = new TextureBlendEffect(scene.GraphicsDevice, effectFileName, SurfaceFormat.Color, screenWidth, screenHeight);
        // Passes the grid dimensions to the screen effect.
        this.screenEffect.GetEffect().Parameters[StringLookup.LoadString(-1634217651)].SetValue(new Vector2(this.divider, this.divider2));
    }

    public Texture2D GetPrimaryTexture()
    {
        return (this.frameColorRenderTarget != null) ? this.frameColorRenderTarget.GetTexture() : null;
    }

    public void SetPrimaryTexture(Texture2D value)
    {
        this.SetFrameTexture(value, ref this.frameColorRenderTarget);
    }

    public Texture2D GetSecondaryTexture()
    {
        return (this.frameAlphaRenderTarget != null) ? this.frameAlphaRenderTarget.GetTexture() : null;
    }

    public void SetSecondaryTexture(Texture2D value)
    {
        this.SetFrameTexture(value, ref this.frameAlphaRenderTarget);
    }

    /// <summary>
    /// Starts from a cleared pipeline and a zeroed array, so the result reflects only this call.
    /// </summary>
    public virtual double[] ComputeProjection(double[][] modelCoordinatesPerPixel)
    {
        this.accumulationPipeline.ClearTarget();
        this.RenderAllTiles(modelCoordinatesPerPixel);
        var accumulatedValues = new double[modelCoordinatesPerPixel.Length];
        AccumulateTiles(accumulatedValues);
        return accumulatedValues;
    }

    public void RenderAllTiles(double[][] modelCoordinatesPerPixel)
    {
        // Ceiling division; e.g. 5 entries at 4 per pass leave 1 over, so 2 passes, the second
        // with j = 4 and n = 1.
        var loopsCount = modelCoordinatesPerPixel.Length / this.numberOfTargetsPerPass;
        if (modelCoordinatesPerPixel.Length % this.numberOfTargetsPerPass > 0) //サイズが割り切れなかった場合用
            loopsCount++;

        for (var loopIndex = 0; loopIndex < loopsCount; loopIndex++)
        {
            var j = this.numberOfTargetsPerPass * loopIndex;
            var n = Math.Min(this.numberOfTargetsPerPass, modelCoordinatesPerPixel.Length - j);

            var renderTarget = this.Render(modelCoordinatesPerPixel, j, n);
            // Each pass's combined target goes to the pipeline together with the index of its
            // first entry.
            this.accumulationPipeline.DrawTile((TextureSurface)renderTarget, j);
        }
    }

    public void AccumulateTiles(double[] values)
    {
        // The readback holds tileCount floats per entry, stored entry after entry and read as a
        // one-pixel-wide column.
        var buffer = new Single[values.Length * this.deferredTarget.GetTileCount()];
        // Unbinds the current render target before a target's texture is read.
        this.Scene.GraphicsDevice.SetRenderTarget(0, null);
        var rects = new Rectangle(0, 0, 1, buffer.Length);
        this.accumulationPipeline.GetTarget().GetTexture().GetData(0, rects, buffer, 0, buffer.Length);

        // The pixel count of one cell: scene target area over grid size, e.g. 640×480 on a 1×1
        // grid gives 307200.
        var totalSize = (Single)this.sceneRenderTarget.Width * this.sceneRenderTarget.Height /
                        (this.divider2 * this.divider);
        for (var j = 0; j < values.Length; j++)
        {
            double total = 0;
            for (var i = 0; i < this.deferredTarget.GetTileCount(); i++)
            {
                total += buffer[j * this.deferredTarget.GetTileCount() + i];
            }
            total /= totalSize;
            // Adds rather than assigns, so whatever the array already held is kept.
            values[j] += total;
        }

        // Cleared afterwards so the next read starts empty.
        this.accumulationPipeline.ClearTarget();
    }

    private RenderTarget2D Render(double[][] modelCoordinatesPerPixel, int firstTargetIndex, int count)
    {
        this.Scene.GraphicsDevice.SetRenderTarget(0, this.sceneRenderTarget);
        this.Scene.GraphicsDevice.RenderState.DepthBufferEnable = true;
        this.Scene.GraphicsDevice.RenderState.MultiSampleAntiAlias = true;
        // The device's depth buffer is saved here and restored after drawing, while the one
        // matching the scene target is in use.
        var oldBuffer = this.Scene.GraphicsDevice.DepthStencilBuffer;
        this.Scene.GraphicsDevice.DepthStencilBuffer = this.depthBuffer;
        this.Scene.GraphicsDevice.RenderState.AlphaBlendEnable = false;
        // A transparent black clear leaves grid cells with no entry empty.
        this.Scene.GraphicsDevice.Clear(Color.TransparentBlack);

        var viewPort = this.Scene.GraphicsDevice.Viewport;
        // The viewport shrinks to one cell and moves row by row, so entry firstTargetIndex +
        // row·divider + column lands in its own cell.
        viewPort.Width /= this.divider;
        viewPort.Height /= this.divider2;

        for (var yIndex = 0; yIndex < this.divider2; yIndex++)
        {
            for (var xIndex = 0; xIndex < this.divider; xIndex++)
            {
                var index = firstTargetIndex + yIndex * this.divider + xIndex;

                viewPort.X = xIndex * viewPort.Width;
                viewPort.Y = yIndex * viewPort.Height;
                this.Scene.GraphicsDevice.Viewport = viewPort;

                // In the last pass, cells past count stay cleared.
                if (index < firstTargetIndex + count) this.RenderTile(modelCoordinatesPerPixel[index]);
            }
        }

        this.Scene.GraphicsDevice.DepthStencilBuffer = oldBuffer;
        this.Scene.GraphicsDevice.RenderState.DepthBufferEnable = false;

        Texture2D frameColorTexture = null;
        Texture2D frameAlphaTexture = null;
        if (this.GetPrimaryTexture() != null) frameColorTexture = this.frameColorRenderTarget.GetTexture();
        if (this.GetSecondaryTexture() != null) frameAlphaTexture = this.frameAlphaRenderTarget.GetTexture();
        // Combine gets the scene image, the frame textures (null when unset) and the number of
        // filled cells; its target is what this returns.
        return this.deferredTarget.Combine((TextureSurface)this.sceneRenderTarget, (TextureSurface)frameColorTexture, (TextureSurface)frameAlphaTexture, count);
    }

    private void SetFrameTexture(Texture2D value, ref RenderTarget2D target)
    {
        // A null value does nothing, so an earlier copy stays in place and the getters keep
        // returning it.
        if (value != null)
        {
            // Created on first use at screen size without multisampling, then reused.
            if (target == null)
                target = new RenderTarget2D(this.Scene.GraphicsDevice, this.screenWidth, this.screenHeight, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);

            // Depth is off and the depth buffer detached during the copy; afterwards depth test
            // and writes end up enabled whatever they were before, and the old buffer returns.
            this.Scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
            this.Scene.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
            var oldStencil = this.Scene.GraphicsDevice.DepthStencilBuffer;
            this.Scene.GraphicsDevice.DepthStencilBuffer = null;

            var dstRect = new Rectangle(0, 0, this.screenWidth, this.screenHeight);

            this.Scene.GraphicsDevice.SetRenderTarget(0, target);
            this.Scene.GraphicsDevice.Clear(ClearOptions.Target, Color.Orange, 1f, 0);
            this.Scene.SpriteBatch.Begin(SpriteBlendMode.None);
            // The source is stretched over the full screen rectangle; with SpriteBlendMode.None it
            // overwrites the target instead of blending.
            this.Scene.SpriteBatch.Draw(value, dstRect, Color.White);
            this.Scene.SpriteBatch.End();
            this.Scene.GraphicsDevice.SetRenderTarget(0, null);

            this.Scene.GraphicsDevice.RenderState.DepthBufferEnable = true;
            this.Scene.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            this.Scene.GraphicsDevice.DepthStencilBuffer = oldStencil;
        }
    }

    /// <summary>
    /// Draws one entry into the cell viewport Render has set, with depth on and alpha blending off.
    /// </summary>
    protected abstract void RenderTile(double[] modelCoordinatesPerPixel);

    public Texture2D BuildFinalTexture()
    {
        // The single entry is null, so RenderTile receives null in this pass.
        var ModelCoordinatesPerPixel = new double[1][];

        this.Render(ModelCoordinatesPerPixel, 0, 1);
        this.Scene.GraphicsDevice.SetRenderTarget(0, null);

        var desiredColorWidth = this.screenEffect.GetWidth();
        var desiredColorHeight = this.screenEffect.GetHeight();
        var sourceRect = new Rectangle(0, 0, desiredColorWidth, desiredColorHeight);
        Rectangle destinationRect = sourceRect;

        Texture2D frameColorTexture = null;
        Texture2D frameAlphaTexture = null;
        if (this.GetPrimaryTexture() != null) frameColorTexture = this.frameColorRenderTarget.GetTexture();
        if (this.GetSecondaryTexture() != null) frameAlphaTexture = this.frameAlphaRenderTarget.GetTexture();
        var source = this.sceneRenderTarget.GetTexture();
        // Blends the scene target's texture with the frame textures over a region the size of the
        // screen effect and returns the result.
        var destination = this.screenEffect.BlendRegion(source, frameColorTexture, frameAlphaTexture, destinationRect, sourceRect);

        this.Scene.GraphicsDevice.SetRenderTarget(0, null);

        return destination;
    }
}
