using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Colors = Microsoft.Xna.Framework.Graphics.Color;

public sealed class PoseTileRenderer : EnergyFunctionBase
{
    CharacterModel model;
    int tileWidth;
    int tileHeight;

    int columns = 8;
    int rows = 8;
    int tileCount;

    RenderTarget2D renderTarget;
    DepthStencilBuffer depthBuffer;
    TiledRenderTarget tiledTarget;
    string effectName = StringLookup.LoadString(-1634222658);
    Matrix tileScale;
    public int cameraIndex;
    Texture2D[] renderTextures;
    RenderTarget2D[] renderTargets;
    Texture2D[] backTextures;
    RenderTarget2D[] backTargets;
    EffectPass2 effectPass;
    TextureBlendEffect blendEffect;
    public PoseTileRenderer(CharacterModel model, int tileWidth, int tileHeight)
    {
        this.model = model;
        this.tileWidth = tileWidth;
        this.tileHeight = tileHeight;
        tileCount = columns * rows;
        renderTarget = new RenderTarget2D(model.GraphicsDevice, tileWidth * columns, tileHeight * rows, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        // Sized to match renderTarget so depth testing covers every tile of the grid.
        depthBuffer = new DepthStencilBuffer(model.GraphicsDevice, renderTarget.Width, renderTarget.Height, DepthFormat.Depth16);
        tiledTarget = new TiledRenderTarget(model.GraphicsDevice, effectName, SurfaceFormat.Single, tileWidth, tileHeight, columns, rows);
        tileScale = Matrix.CreateScale(1f / columns, 1f / rows, 1f);
        effectPass = new EffectPass2(model.GraphicsDevice, StringLookup.LoadString(-1634234877), SurfaceFormat.Single, 1, 1024);
        blendEffect = new TextureBlendEffect(model.GraphicsDevice, effectName, SurfaceFormat.Color, tileWidth, tileHeight);
    }

    public override Texture2D[] GetRenderTargets()
    {
        return renderTextures;
    }

    public override void SetRenderTargets(Texture2D[] textures)
    {
        renderTextures = textures;
        // Setting the source textures immediately re-tiles them onto GPU targets, so later frames
        // use the tiled copies.
        renderTargets = TileTextures(renderTextures, renderTargets);
    }

    public override Texture2D[] GetBackTargets()
    {
        return backTextures;
    }

    public override void SetBackTargets(Texture2D[] textures)
    {
        backTextures = textures;
        backTargets = TileTextures(backTextures, backTargets);
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] energies)
    {
        // Ceiling division, so a partial last batch still gets rendered. For example, 130 frames
        // with 64 tiles gives 2 full batches plus 1 batch of 2 frames. An empty frames array gives
        // no batches.
        int batchCount = frames.Length / tileCount;
        if (frames.Length % tileCount > 0)
        {
            batchCount++;
        }

        int batch = 0;
        int start, count;
        while (batch < batchCount)
        {
            start = tileCount * batch;
            count = Math.Min(tileCount, frames.Length - start);
            RenderBatch(frames, start, count);
            batch++;
        }

        float[] sums = new float[energies.Length];
        // The render target is unbound before GetData, because XNA cannot read a texture that is
        // still set as the current target.
        model.GraphicsDevice.SetRenderTarget(0, null);
        // Reads a one-pixel-wide column with one row per energy entry. This matches RenderBatch
        // writing each batch's result at row offset start.
        Rectangle region = new Rectangle(0, 0, 1, sums.Length);
        effectPass.GetTarget().GetTexture().GetData<float>(0, region, sums, 0, sums.Length);
        for (int i = 0; i < energies.Length; i++)
        {
            int j;
            for (j = 0; j < 1; j++)
            {
                // Adds to whatever energies[i] already holds, because the array is not cleared
                // here. The caller has to zero it first if it wants a fresh result.
                energies[i] += sums[i + j];
            }

            // The integer product is divided before the float conversion. For example, 64x48 tiles
            // give a 512x384 target, and 196608 / 64 = 3072 pixels per tile, so the energy becomes
            // a per-pixel average.
            float pixelsPerTile = renderTarget.Width * renderTarget.Height / (rows * columns);
            energies[i] /= pixelsPerTile;
        }

        EnergyFunctionBase.Discard(energies);
    }

    void RenderBatch(AnimationFrame[] frames, int start, int count)
    {
        model.GraphicsDevice.SetRenderTarget(0, renderTarget);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        // The device's depth buffer is swapped for one sized to renderTarget. It is put back after
        // the tiles are drawn, so later drawing uses the previous buffer.
        DepthStencilBuffer previousDepth = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = depthBuffer;
        model.GraphicsDevice.RenderState.AlphaBlendEnable = false;
        model.GraphicsDevice.Clear(Colors.TransparentBlack);
        // The viewport is read after renderTarget is bound, so it spans the whole tile grid.
        // Dividing it by columns and rows gives one tile.
        Viewport viewport = model.GraphicsDevice.Viewport;
        viewport.Width /= columns;
        viewport.Height /= rows;
        int row, column, index;
        for (row = 0; row < rows; row++)
        {
            for (column = 0; column < columns; column++)
            {
                index = start + row * columns + column;
                viewport.X = column * viewport.Width;
                viewport.Y = row * viewport.Height;
                model.GraphicsDevice.Viewport = viewport;
                // Tiles past the last frame of a short batch are skipped and stay cleared to
                // transparent black. The count passed to tiledTarget.Render tells it how many
                // tiles hold poses.
                if (index < start + count)
                {
                    RenderFrame(frames[index]);
                }
            }
        }

        model.GraphicsDevice.DepthStencilBuffer = previousDepth;
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        Texture2D target = null;
        Texture2D back = null;
        if (GetRenderTargets() != null)
        {
            target = renderTargets[cameraIndex].GetTexture();
        }

        if (GetBackTargets() != null)
        {
            back = backTargets[cameraIndex].GetTexture();
        }

        RenderTarget2D result = tiledTarget.Render(target, renderTarget, back, count);
        model.GraphicsDevice.SetRenderTarget(0, null);
        Rectangle source = new Rectangle(0, 0, result.Width, result.Height);
        Rectangle destination = source;
        // Shifting the destination down by start stacks each batch's results below the previous
        // batch. Row i of the pass target then belongs to frame i.
        destination.Y = start;
        effectPass.ProcessTextureRegion(result.GetTexture(), destination, source);
    }

    void RenderFrame(AnimationFrame frame)
    {
        // A null field in frame falls back to the model's current pose, skin and cameras.
        Pose3D pose = model.Character3D.CurrentPose;
        if (frame.appearance != null)
        {
            model.Character3DVisualizer.Skin.SetAppearance(frame.appearance);
        }

        if (frame.pose != null)
        {
            pose = frame.pose;
        }

        if (frame.cameras != null)
        {
            // This assignment stays on the model, so every later frame without its own cameras
            // uses these.
            model.Cameras = frame.cameras;
        }

        Matrix view = model.Cameras[cameraIndex].View;
        Matrix projection = model.Cameras[cameraIndex].Projection;
        model.Character3DVisualizer.Skin.UpdateTransforms(view, projection, pose);
    }

    RenderTarget2D[] TileTextures(Texture2D[] textures, RenderTarget2D[] targets)
    {
        if (textures == null)
        {
            return null;
        }

        int i;
        // Targets are reallocated only when the count changes, so repeated calls with same-length
        // arrays reuse the existing targets.
        if (targets == null || targets.Length != textures.Length)
        {
            targets = new RenderTarget2D[textures.Length];
            for (i = 0; i < targets.Length; i++)
                targets[i] = new RenderTarget2D(model.GraphicsDevice, renderTarget.Width, renderTarget.Height, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        }

        // Depth is off while the sprites are drawn, with no depth buffer bound. Afterwards depth
        // testing and writing are always switched back on and the previous buffer is restored.
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
        DepthStencilBuffer previousDepth = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = null;
        for (int t = 0; t < targets.Length; t++)
        {
            Rectangle tile = new Rectangle(0, 0, renderTarget.Width / rows, renderTarget.Height / columns);
            model.GraphicsDevice.SetRenderTarget(0, targets[t]);
            // Any area the tiles do not cover keeps this clear colour.
            model.GraphicsDevice.Clear(ClearOptions.Target, Colors.Orange, 1f, 0);
            model.SpriteBatch.Begin(SpriteBlendMode.None);
            for (int row = 0; row < rows; row++)
            {
                tile.Y = row * tile.Height;
                for (int column = 0; column < columns; column++)
                {
                    tile.X = column * tile.Width;
                    model.SpriteBatch.Draw(textures[t], tile, Colors.White);
                }
            }

            model.SpriteBatch.End();
        }

        model.GraphicsDevice.SetRenderTarget(0, null);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        model.GraphicsDevice.DepthStencilBuffer = previousDepth;
        return targets;
    }

    public override Texture2D GetOutputTexture()
    {
        AnimationFrame[] frames = new AnimationFrame[1];
        frames[0] = new AnimationFrame();
        RenderBatch(frames, 0, 1);
        model.GraphicsDevice.SetRenderTarget(0, null);
        Rectangle destination = new Rectangle(0, 0, blendEffect.GetWidth(), blendEffect.GetHeight());
        Rectangle source = destination;
        Texture2D target = null;
        if (GetRenderTargets() != null)
        {
            target = renderTargets[cameraIndex].GetTexture();
        }

        Texture2D back = null;
        if (GetBackTargets() != null)
        {
            back = backTargets[cameraIndex].GetTexture();
        }

        Texture2D rendered = renderTarget.GetTexture();
        // Without a recorded image, the rendered pose takes the target slot and nothing is passed
        // as the rendered input.
        if (target == null)
        {
            target = rendered;
            rendered = null;
        }

        Texture2D output = blendEffect.BlendRegion(target, rendered, back, source, destination);
        model.GraphicsDevice.SetRenderTarget(0, null);
        return output;
    }
}
