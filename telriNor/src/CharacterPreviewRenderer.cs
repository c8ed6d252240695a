/*
 * Scores animation frames by drawing them into an 8 by 8 atlas of tiles and passing the atlas to
 * differenceTarget.Combine together with stored target and background images. ComputeCollisions
 * clears the tile renderer and calls RenderBatches, which draws frames 64 at a time through
 * RenderBatch and RenderFrame and hands each combined result to the tile renderer. It then calls
 * AccumulateCoverage, which reads the per-tile values back and adds one normalized sum per frame
 * to the energies. SetRenderTargets and SetBackTargets keep GPU copies of the images, and
 * cameraIndex picks both the copy and the camera. GetOutputTexture renders only the current pose
 * and blends that tile with the same images.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class CharacterPreviewRenderer : EnergyFunctionBase
{
    private CharacterModel model;
    private int width;
    private int height;
    private int tileWidth;
    private int tileHeight;
    private int batchSize;
    private RenderTarget2D atlasTarget;
    private DepthStencilBuffer atlasDepth;
    private PostProcessTarget differenceTarget;
    private Matrix tileScale;
    public int cameraIndex;
    private Texture2D[] targetImages;
    private RenderTarget2D[] targetImageCopies;
    private Texture2D[] backImages;
    private RenderTarget2D[] backImageCopies;
    private ScreenSpaceTileRenderer tileRenderer;
    private TextureBlendEffect blendEffect;
    /// <summary>
    /// One effect name string is shared by the difference target, the tile renderer and the blend
    /// effect.
    /// </summary>
    private string effectName = StringLookup.LoadString(-1634222658);
    public float scaleFactor = 1f;

    public CharacterPreviewRenderer(CharacterModel model, int width, int height)
    {
        this.model = model;
        this.width = width;
        this.height = height;
        // Each atlas tile is twice the output size on both axes. With width 100 and height 80 a
        // tile is 200 by 160, and the 8 by 8 atlas built below is 1600 by 1280.
        tileWidth = 2 * this.width;
        tileHeight = 2 * this.height;
        // 64 frames fill the 8 by 8 grid that RenderBatch walks, so one batch is exactly one
        // atlas.
        batchSize = 64;
        differenceTarget = new PostProcessTarget(model.GraphicsDevice, effectName, SurfaceFormat.Single, width, height, 8, 8);
        tileScale = Matrix.CreateScale(0.125f, 0.125f, 1f);
        tileRenderer = new ScreenSpaceTileRenderer(model.GraphicsDevice, effectName, 128, SurfaceFormat.Vector2, differenceTarget.GetWidth(), differenceTarget.GetHeight(), differenceTarget.GetTileCount());
        atlasTarget = new RenderTarget2D(model.GraphicsDevice, tileWidth * 8, tileHeight * 8, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        // The depth buffer matches the atlas size and multisampling, since RenderBatch binds the
        // two together.
        atlasDepth = new DepthStencilBuffer(model.GraphicsDevice, atlasTarget.Width, atlasTarget.Height, DepthFormat.Depth16, atlasTarget.MultiSampleType, atlasTarget.MultiSampleQuality);
        blendEffect = new TextureBlendEffect(model.GraphicsDevice, effectName, SurfaceFormat.Color, width, height);
        // The value (8, 8) is the same count as the atlas grid of 8 tiles per side.
        blendEffect.GetEffect().Parameters[StringLookup.LoadString(-1634217651)].SetValue(new Vector2(8f, 8f));
    }

    public override Texture2D[] GetRenderTargets()
    {
        return targetImages;
    }

    /// <summary>
    /// The images are copied at once into owned render targets, and RenderBatch and RenderPreview
    /// read those copies. Passing null clears both the images and the copies.
    /// </summary>
    public override void SetRenderTargets(Texture2D[] images)
    {
        targetImages = images;
        targetImageCopies = CopyImages(targetImages, targetImageCopies);
    }

    public override Texture2D[] GetBackTargets()
    {
        return backImages;
    }

    public override void SetBackTargets(Texture2D[] images)
    {
        backImages = images;
        backImageCopies = CopyImages(backImages, backImageCopies);
    }

    /// <summary>
    /// The tile target is cleared first so values from an earlier call are not added in;
    /// AccumulateCoverage clears it again after reading.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] frames, double[] energies)
    {
        tileRenderer.ClearTarget();
        RenderBatches(frames);
        AccumulateCoverage(energies);
    }

    public void RenderBatches(AnimationFrame[] frames)
    {
        tileRenderer.SetScale(scaleFactor);
        // Ceiling division. 130 frames give 2 full batches plus 1 partial batch, 3 in all, and an
        // empty array gives no batches.
        int batchCount = frames.Length / batchSize;
        if (frames.Length % batchSize > 0)
        {
            batchCount++;
        }
        for (int batch = 0; batch < batchCount; batch++)
        {
            int start = batchSize * batch;
            // Only the last batch can be short; for 130 frames the third batch starts at 128 with
            // count 2.
            int count = Math.Min(batchSize, frames.Length - start);
            RenderTarget2D result = RenderBatch(frames, start, count);
            // The tile target is not cleared between batches, so every batch writes into the
            // target that AccumulateCoverage later reads, tagged with its first frame index.
            tileRenderer.DrawTile((TextureSurface)result, start);
        }
    }

    public void AccumulateCoverage(double[] energies)
    {
        // One Vector2 per tile per frame. Frame i owns the GetTileCount consecutive entries
        // starting at i times that count.
        Vector2[] values = new Vector2[energies.Length * differenceTarget.GetTileCount()];
        // The device's render target is unbound before the tile target's texture is read back.
        model.GraphicsDevice.SetRenderTarget(0, null);
        // The rectangle is one texel wide and values.Length tall, so the readback takes the first
        // column of the tile target.
        Rectangle readRect = new Rectangle(0, 0, 1, values.Length);
        tileRenderer.GetTarget().GetTexture().GetData(0, readRect, values, 0, values.Length);
        // This is the pixel count of one tile: the atlas area divided by the 64 tiles, computed in
        // integers. With a 1600 by 1280 atlas it is 32000, which equals 200 times 160.
        float pixelCount = atlasTarget.Width * atlasTarget.Height / batchSize;
        for (int i = 0; i < energies.Length; i++)
        {
            double sum = 0d;
            for (int j = 0; j < differenceTarget.GetTileCount(); j++)
            {
                Vector2 value = values[i * differenceTarget.GetTileCount() + j];
                // Both channels of every tile belonging to the frame go into one sum.
                sum += value.X;
                sum += value.Y;
            }
            sum /= pixelCount;
            sum *= scaleFactor;
            // The normalized and scaled sum is added to the caller's value rather than written
            // over it, so energies must already hold a starting value.
            energies[i] += sum;
        }
        tileRenderer.ClearTarget();
        Discard(energies);
    }

    /// <summary>
    /// Draws frames start to start+count-1 into atlas cells in row-major order and returns the
    /// Combine result. With start 64 and count 2, frames 64 and 65 go to the first two cells of the
    /// top row, and the other 62 cells stay cleared.
    /// </summary>
    private RenderTarget2D RenderBatch(AnimationFrame[] frames, int start, int count)
    {
        model.GraphicsDevice.SetRenderTarget(0, atlasTarget);
        model.GraphicsDevice.DepthStencilBuffer = atlasDepth;
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.AlphaBlendEnable = false;
        model.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;
        // The viewport is widened to the whole atlas before Clear because Clear only touches the
        // current viewport. Without this, cells left empty by a short batch would keep frames from
        // the previous batch.
        Viewport viewport = model.GraphicsDevice.Viewport;
        viewport.X = 0;
        viewport.Y = 0;
        viewport.Width = atlasTarget.Width;
        viewport.Height = atlasTarget.Height;
        model.GraphicsDevice.Viewport = viewport;
        model.GraphicsDevice.Clear(Color.TransparentBlack);
        // From here the viewport is one tile, and its X and Y move cell by cell.
        viewport.Width = tileWidth;
        viewport.Height = tileHeight;
        for (int row = 0; row < 8; row++)
        {
            for (int column = 0; column < 8; column++)
            {
                int index = start + row * 8 + column;
                viewport.X = column * viewport.Width;
                viewport.Y = row * viewport.Height;
                model.GraphicsDevice.Viewport = viewport;
                // Cells past count are still visited but stay as cleared.
                if (index < start + count)
                {
                    RenderFrame(frames[index]);
                }
            }
        }
        Texture2D targetImage = null;
        Texture2D backImage = null;
        // Copies are used only when the images were set; otherwise null goes to Combine.
        // cameraIndex must be a valid index into the copy arrays.
        if (GetRenderTargets() != null)
        {
            targetImage = targetImageCopies[cameraIndex].GetTexture();
        }
        if (GetBackTargets() != null)
        {
            backImage = backImageCopies[cameraIndex].GetTexture();
        }
        // Depth testing is switched off and the atlas depth buffer is detached before the combine
        // pass.
        model.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.DepthStencilBuffer = null;
        // count tells Combine how many cells hold frames.
        return differenceTarget.Combine((TextureSurface)atlasTarget, (TextureSurface)targetImage, (TextureSurface)backImage, count);
    }

    /// <summary>
    /// A frame's appearance and cameras are applied only when present, so a null field keeps
    /// whatever an earlier frame set on the model.
    /// </summary>
    private void RenderFrame(AnimationFrame frame)
    {
        if (frame.appearance != null)
        {
            model.Character3DVisualizer.Skin.SetAppearance(frame.appearance);
        }
        if (frame.cameras != null)
        {
            model.Cameras = frame.cameras;
        }
        Matrix view = model.Cameras[cameraIndex].View;
        Matrix projection = model.Cameras[cameraIndex].Projection;
        // A weight other than 1 becomes a uniform scale on both the visualizer and its skin. The
        // else branch resets both to identity so a scale left by an earlier frame does not carry
        // over.
        if (frame.weight != 1f)
        {
            model.Character3DVisualizer.SetTransform(Matrix.CreateScale(frame.weight));
            model.Character3DVisualizer.Skin.SetTransform(Matrix.CreateScale(frame.weight));
        }
        else
        {
            model.Character3DVisualizer.SetTransform(Matrix.Identity);
            model.Character3DVisualizer.Skin.SetTransform(Matrix.Identity);
        }
        // The view and projection of the camera at cameraIndex are passed along with the frame's
        // matrixCache.
        model.Character3DVisualizer.Skin.UpdateBoneTransforms(view, projection, frame.matrixCache);
    }

    /// <summary>
    /// Null input returns null. Existing copies are reused when the count matches and are
    /// reallocated otherwise, each sized width by height.
    /// </summary>
    private RenderTarget2D[] CopyImages(Texture2D[] images, RenderTarget2D[] copies)
    {
        if (images == null)
        {
            return null;
        }
        if (copies == null || copies.Length != images.Length)
        {
            copies = new RenderTarget2D[images.Length];
            for (int i = 0; i < copies.Length; i++)
            {
                copies[i] = new RenderTarget2D(model.GraphicsDevice, width, height, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
            }
        }
        // Depth is disabled and the current depth buffer is set aside for the sprite copies; the
        // buffer is put back after the loop.
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
        DepthStencilBuffer previousDepth = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = null;
        Rectangle destination = new Rectangle(0, 0, width, height);
        for (int i = 0; i < copies.Length; i++)
        {
            model.GraphicsDevice.SetRenderTarget(0, copies[i]);
            model.GraphicsDevice.Clear(ClearOptions.Target, Color.Orange, 1f, 0);
            // SpriteBlendMode.None writes each image as is, alpha included, over the orange clear,
            // stretched to width by height.
            model.SpriteBatch.Begin(SpriteBlendMode.None);
            model.SpriteBatch.Draw(images[i], destination, Color.White);
            model.SpriteBatch.End();
        }
        // The last copy is unbound before depth is re-enabled and the previous depth buffer is
        // restored.
        model.GraphicsDevice.SetRenderTarget(0, null);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        model.GraphicsDevice.DepthStencilBuffer = previousDepth;
        return copies;
    }

    public override Texture2D GetOutputTexture()
    {
        return RenderPreview();
    }

    /// <summary>
    /// Renders the current pose alone into the top-left atlas cell, then blends that tile with the
    /// stored images into the blend effect's output size.
    /// </summary>
    private Texture2D RenderPreview()
    {
        AnimationFrame[] frames = new AnimationFrame[1];
        for (int i = 0; i < frames.Length; i++)
        {
            frames[i] = new AnimationFrame();
            // Only the pose is filled in, as absolute matrices made from the current pose.
            frames[i].matrixCache = model.Character3D.ToAbsolutePose(model.Character3D.CurrentPose);
        }
        // The Combine result is not used here; only the atlas contents matter.
        RenderBatch(frames, 0, 1);
        model.GraphicsDevice.SetRenderTarget(0, null);
        // tileRect selects the top-left cell, where the single frame was drawn.
        Rectangle tileRect = new Rectangle(0, 0, tileWidth, tileHeight);
        Rectangle outputRect = new Rectangle(0, 0, blendEffect.GetWidth(), blendEffect.GetHeight());
        Texture2D targetImage = null;
        if (GetRenderTargets() != null)
        {
            targetImage = targetImageCopies[cameraIndex].GetTexture();
        }
        Texture2D backImage = null;
        if (GetBackTargets() != null)
        {
            backImage = backImageCopies[cameraIndex].GetTexture();
        }
        Texture2D rendered = atlasTarget.GetTexture();
        // Without target images, the rendered atlas stands in for both target and back. With
        // target images but no back images, back stays null.
        if (targetImage == null)
        {
            targetImage = rendered;
            backImage = rendered;
        }
        Texture2D result = blendEffect.BlendRegion(rendered, targetImage, backImage, outputRect, tileRect);
        model.GraphicsDevice.SetRenderTarget(0, null);
        return result;
    }
}
