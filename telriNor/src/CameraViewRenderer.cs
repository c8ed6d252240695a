/*
 * Scores animation frames by rendering the skinned character from one camera into a grid of tiles
 * and reading back one value per frame. RenderFrames splits the frames into batches. RenderBatch
 * draws each batch into a shared render target, with one tile grid per color write channel, and
 * passes it to the projector; the tile renderer then draws the projector's output at an offset.
 * AccumulateResults reads those values back into the cost array. Texture and mask images come from
 * copies made by the two setters, and skin, camera and device state is shared by all these calls.
 */
using System;
using System.Collections.Generic;
using telriNor.Optics;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

public sealed class CameraViewRenderer : EnergyFunctionBase {

    private CharacterModel model;
    private int resolutionWidth;
    private int resolutionHeight;
    private int viewportWidth;
    private int viewportHeight;
    public readonly int columnCount;
    public readonly int rowCount;
    /// <summary>
    /// RenderBatch draws a separate grid of frames into each of these color components, so the
    /// entry count multiplies how many frames one render target holds.
    /// </summary>
    private ColorWriteChannels[] writeChannels;
    Color bgColor;
    /// <summary>
    /// Stride between batches, used both when rendering and when mapping read-back values to costs.
    /// </summary>
    int framesInBatch;
    RenderTarget2D renderTarget;
    DepthStencilBuffer depthBuffer;
    TiledProjector projector;

    string smoothDepthMapEffectFileName;
    public float brightness;
    public int cameraIndex;

    Camera viewportCamera;
    Texture2D[] renderTextures;
    RenderTarget2D[] renderTextureTargets;
    Texture2D[] backTextures;
    RenderTarget2D[] backTextureTargets;

    ScreenSpaceTileRenderer tileRenderer;
    Rectangle[] tileBounds;
    /// <summary>
    /// Read-back buffer; it must hold costs.Length times the projector's tile step times the
    /// channel count floats.
    /// </summary>
    float[] results;
    TextureBlendEffect blendEffect;

    public int GetViewWidth() {
        return viewportWidth;
    }
    public int GetViewHeight() {
        return viewportHeight;
    }
    public override Texture2D[] GetRenderTargets() {
        return renderTextures;
    }
    public override void SetRenderTargets(Texture2D[] textures) {
        this.renderTextures = textures;
        // The returned array is kept because it is reused when the texture count stays the same.
        renderTextureTargets = CopyToRenderTargets(renderTextures, renderTextureTargets);
    }
    public override Texture2D[] GetBackTargets() {
        return backTextures;
    }
    public override void SetBackTargets(Texture2D[] textures) {
        this.backTextures = textures;
        backTextureTargets = CopyToRenderTargets(backTextures, backTextureTargets);
    }
    /// <summary>
    /// The accumulation target is cleared first so values from an earlier call are not added in;
    /// RenderFrames must run before AccumulateResults.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] frameData, double[] costs) {
        tileRenderer.ClearTarget();
        RenderFrames(frameData);
        AccumulateResults(costs);
    }
    public void RenderFrames(AnimationFrame[] frameData) {
        tileRenderer.SetScale(brightness);

        Texture2D currentImage = null;
        Texture2D backImage = null;
        // The targets are null exactly when no textures were set, so this guards the indexing;
        // cameraIndex must be within the array.
        if (GetRenderTargets() != null) {
            currentImage = renderTextureTargets[cameraIndex].GetTexture();
        }
        if (GetBackTargets() != null) {
            backImage = backTextureTargets[cameraIndex].GetTexture();
        }

        model.Character3DVisualizer.Skin.SetTexture(currentImage);
        model.Character3DVisualizer.Skin.SetMaskTexture(backImage);
        model.Character3DVisualizer.Skin.SetCastingShadow(true);
        model.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;

        // Works on a copy of the selected camera, so overriding its resolution leaves
        // model.Cameras untouched.
        model.Cameras[cameraIndex].CopyTo(viewportCamera);
        viewportCamera.ResolutionWidth = resolutionWidth;
        viewportCamera.ResolutionHeight = resolutionHeight;

        // Ceiling division: 37 frames at 16 per batch give 2 full batches plus a third, which
        // Math.Min below caps at 5 frames.
        int batchCount = frameData.Length / framesInBatch;
        if (frameData.Length % framesInBatch > 0)
            batchCount++;

        for (int batchIndex = 0; batchIndex < batchCount; batchIndex++) {
            int batchStart = framesInBatch * batchIndex;
            int batchSize = Math.Min(framesInBatch, frameData.Length - batchStart);

            RenderTarget2D image = RenderBatch(frameData, batchStart, batchSize, viewportCamera);

            // The offset is framesInBatch divided by the channel count, times the batch index;
            // with 16 frames per batch and 4 channels, batch 2 starts at 8.
            int framesPerChannel = (framesInBatch / writeChannels.Length);
            int channelBegin = framesPerChannel * batchIndex;
            tileRenderer.DrawTile((TextureSurface)image, channelBegin);
        }
        model.Character3DVisualizer.Skin.SetCastingShadow(false);
    }
    public void AccumulateResults(double[] costs) {
        // A one-pixel-wide column from the top-left of the tile renderer target, as tall as the
        // frame count times the tile step; each pixel yields one float per write channel.
        Rectangle sourceRect = new Rectangle(0, 0, 1, costs.Length * projector.GetTileStep());
        tileRenderer.GetTarget().GetTexture().GetData<float>(0, sourceRect, results, 0, sourceRect.Height * writeChannels.Length);
        double pixelCount = resolutionWidth * resolutionHeight;

        int batchCount = costs.Length / framesInBatch;
        if (costs.Length % framesInBatch > 0)
            batchCount++;

        int tilesPerChannel = rowCount * columnCount;
        for (int batchIndex = 0; batchIndex < batchCount; batchIndex++) {
            for (int channel = 0; channel < writeChannels.Length; channel++) {
                for (int tile = 0; tile < tilesPerChannel; tile++) {
                    // frameIndex follows the drawing order (batch, channel grid, tile), while
                    // resultIndex places the channels of one tile next to each other; with 4 tiles
                    // per channel, 4 channels and 16 frames per batch, batch 1, channel 2, tile 3
                    // maps frame 27 to result 30.
                    int frameIndex = framesInBatch * batchIndex + tilesPerChannel * channel + tile;
                    int resultIndex = tilesPerChannel * writeChannels.Length * batchIndex + tile * writeChannels.Length + channel;
                    if (frameIndex < costs.Length) {
                        costs[frameIndex] += results[resultIndex] / pixelCount;
                    }
                }
            }
        }
        // Clears the accumulated values after reading, so the next call starts from zero.
        tileRenderer.ClearTarget();
        EnergyFunctionBase.Discard(costs);
    }
    private RenderTarget2D RenderBatch(AnimationFrame[] frameData, int batchStart, int batchSize, Camera camera) {
        // Depth testing is on and alpha blending off, so each tile shows only the nearest surface.
        model.GraphicsDevice.SetRenderTarget(0, renderTarget);
        model.GraphicsDevice.DepthStencilBuffer = depthBuffer;
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.AlphaBlendEnable = false;

        Viewport viewport = model.GraphicsDevice.Viewport;
        viewport.X = 0;
        viewport.Y = 0;
        viewport.Width = renderTarget.Width;
        viewport.Height = renderTarget.Height;
        model.GraphicsDevice.Viewport = viewport;
        // The whole target is cleared to bgColor once, so tiles left empty in a partial batch keep
        // that color in every channel.
        model.GraphicsDevice.Clear(ClearOptions.Target, bgColor, 1f, 0);

        for (int channel = 0; channel < writeChannels.Length; channel++) {
            // Only this channel's color component is written, so the grids of different channels
            // do not overwrite each other.
            model.GraphicsDevice.RenderState.ColorWriteChannels = writeChannels[channel];
            viewport.X = 0;
            viewport.Y = 0;
            viewport.Width = renderTarget.Width;
            viewport.Height = renderTarget.Height;
            model.GraphicsDevice.Viewport = viewport;
            // Depth is cleared for each channel; otherwise the previous channel's geometry would
            // hide this channel's frames in the same tiles.
            model.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1f, 0);

            viewport.Width = viewportWidth;
            viewport.Height = viewportHeight;
            model.Character3DVisualizer.Skin.Reset();
            for (int row = 0; row < rowCount; row++) {
                for (int column = 0; column < columnCount; column++) {
                    int tileIndex = row * columnCount + column;
                    // Frames are taken channel by channel: with a 2 by 2 grid, channel 1, tile 3
                    // of a batch starting at 16 is frame 16 + 4 + 3 = 23.
                    int frameIndex = batchStart + channel * rowCount * columnCount + tileIndex;
                    viewport.X = column * viewport.Width;
                    viewport.Y = row * viewport.Height;
                    model.GraphicsDevice.Viewport = viewport;
                    if (frameIndex < batchStart + batchSize) {
                        // DrawFrame must run before the bounds are taken, because it fills the
                        // matrixCache that the bounds computation reads.
                        DrawFrame(frameData[frameIndex]);
                        Rectangle bounds = CharacterScreenBounds.GetCharacterBounds(model.Character3DVisualizer.Character, frameData[frameIndex].matrixCache, camera);
                        // Channel 0 replaces the previous batch's bounds; later channels widen
                        // them, so each entry covers every frame drawn at that tile position.
                        if (channel == 0) {
                            tileBounds[tileIndex] = bounds;
                        } else {
                            tileBounds[tileIndex] = CharacterScreenBounds.UnionRectangles(tileBounds[tileIndex], bounds);
                        }
                    }
                }
            }
            model.Character3DVisualizer.Skin.Release();
        }

        model.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        projector.UpdateRegions(tileBounds, rowCount * columnCount);
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.DepthStencilBuffer = null;

        // The batch size capped at one grid's tile count; with 4 tiles and 10 frames this is 4.
        int tileCount = Math.Min(batchSize, rowCount * columnCount);
        return projector.RenderFrame((TextureSurface)renderTarget, tileCount);
    }
    private void DrawFrame(AnimationFrame frame) {
        // The absolute pose is computed only once and stored on the frame, so a frame reused later
        // skips the conversion.
        if (frame.pose != null && frame.matrixCache == null) {
            frame.matrixCache = model.Character3D.ToAbsolutePose(frame.pose);
        }
        // Appearance and cameras are set on the shared model and stay in effect for later frames
        // that carry none of their own.
        if (frame.appearance != null) {
            model.Character3DVisualizer.Skin.SetAppearance(frame.appearance);
        }
        if (frame.cameras != null) {
            model.Cameras = frame.cameras;
        }
        Matrix view = model.Cameras[cameraIndex].View;
        Matrix projection = model.Cameras[cameraIndex].Projection;
        // A weight other than 1 scales the character and its skin uniformly; otherwise both get
        // the identity, which clears a scale left by an earlier frame.
        if (frame.weight != 1f) {
            model.Character3DVisualizer.SetTransform(Matrix.CreateScale(frame.weight));
            model.Character3DVisualizer.Skin.SetTransform(Matrix.CreateScale(frame.weight));
        } else {
            model.Character3DVisualizer.SetTransform(Matrix.Identity);
            model.Character3DVisualizer.Skin.SetTransform(Matrix.Identity);
        }
        model.Character3DVisualizer.Skin.UpdateBoneTransforms(view, projection, frame.matrixCache);
    }
    private RenderTarget2D[] CopyToRenderTargets(Texture2D[] textures, RenderTarget2D[] targets) {
        if (textures == null) {
            return null;
        }
        // Targets are reallocated only when the count changes. Each is one viewport tile in size
        // and keeps its contents between uses.
        if (targets == null || targets.Length != textures.Length) {
            targets = new RenderTarget2D[textures.Length];
            for (int i = 0; i < targets.Length; i++) {
                targets[i] = new RenderTarget2D(model.GraphicsDevice, viewportWidth, viewportHeight, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
            }
        }
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
        // The current depth buffer is saved and detached for the sprite draws, then restored at
        // the end.
        DepthStencilBuffer previousDepthBuffer = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = null;

        // A non-null textures array needs at least one element, since the size is read from the
        // first target.
        Rectangle targetRect = new Rectangle(0, 0, targets[0].Width, targets[0].Height);
        for (int i = 0; i < targets.Length; i++) {
            model.GraphicsDevice.SetRenderTarget(0, targets[i]);
            model.GraphicsDevice.Clear(ClearOptions.Target, Color.Orange, 1f, 0);
            model.SpriteBatch.Begin(SpriteBlendMode.None);
            // Each texture is stretched over the whole target with blending off, so it replaces
            // the orange clear everywhere.
            model.SpriteBatch.Draw(textures[i], targetRect, Color.White);
            model.SpriteBatch.End();
        }
        model.GraphicsDevice.SetRenderTarget(0, null);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        model.GraphicsDevice.DepthStencilBuffer = previousDepthBuffer;
        return targets;
    }
    public override Texture2D GetOutputTexture() {
        return RenderPreview();
    }
    private Texture2D RenderPreview() {
        AnimationFrame[] frames = new AnimationFrame[1];
        for (int i = 0; i < frames.Length; i++) {
            frames[i] = new AnimationFrame();
            frames[i].matrixCache = model.Character3D.ToAbsolutePose(model.Character3D.CurrentPose);
        }
        Texture2D rendered = RenderDepthMap(frames);

        Texture2D currentImage = null;
        Texture2D backImage = null;
        if (GetRenderTargets() != null) {
            currentImage = renderTextureTargets[cameraIndex].GetTexture();
        }
        if (GetBackTargets() != null) {
            backImage = backTextureTargets[cameraIndex].GetTexture();
        }
        // Without camera textures, the rendered image is used as both blend inputs.
        if (currentImage == null) {
            currentImage = rendered;
            backImage = rendered;
        }

        Rectangle viewRect = new Rectangle(0, 0, viewportWidth, viewportHeight);
        Rectangle blendRect = new Rectangle(0, 0, blendEffect.GetWidth(), blendEffect.GetHeight());
        // The view region is one viewport tile, which matches where the single frame was drawn.
        Texture2D result = blendEffect.BlendRegion(rendered, currentImage, backImage, blendRect, viewRect);
        model.GraphicsDevice.SetRenderTarget(0, null);
        return result;
    }
    private Texture2D RenderDepthMap(AnimationFrame[] frameData) {
        Texture2D currentImage = null;
        Texture2D backImage = null;
        if (GetRenderTargets() != null) {
            currentImage = renderTextureTargets[cameraIndex].GetTexture();
        }
        if (GetBackTargets() != null) {
            backImage = backTextureTargets[cameraIndex].GetTexture();
        }

        model.Character3DVisualizer.Skin.SetTexture(currentImage);
        model.Character3DVisualizer.Skin.SetMaskTexture(backImage);
        model.Character3DVisualizer.Skin.SetCastingShadow(true);

        // A clone is used so that changing its resolution leaves the model's camera as it was.
        Camera camera = model.Cameras[cameraIndex].Clone();
        camera.ResolutionWidth = resolutionWidth;
        camera.ResolutionHeight = resolutionHeight;
        RenderBatch(frameData, 0, 1, camera);

        model.Character3DVisualizer.Skin.SetCastingShadow(false);
        model.GraphicsDevice.SetRenderTarget(0, null);
        // Returns the raw tiled target, not the projector output; the single frame sits in the
        // top-left tile.
        return renderTarget.GetTexture();
    }
    public double MeasureBrightness(AnimationFrame frameData) {
        AnimationFrame[] frameDatasArray = new AnimationFrame[1];
        frameDatasArray[0] = frameData;
        Texture2D image = RenderDepthMap(frameDatasArray);
        // Only the top-left tile is read, since the one frame was drawn there.
        Rectangle footSlidingMapSourceRect = new Rectangle(0, 0, viewportWidth, viewportHeight);
        Color[] footSlidingMap = new Color[viewportWidth * viewportHeight];
        image.GetData<Color>(0, footSlidingMapSourceRect, footSlidingMap, 0, footSlidingMap.Length);

        double result = 0;
        // Gray's red component, about 0.502, is the zero point; a pure red pixel adds about 0.996
        // and a black one about -1.004, so dividing by the pixel count gives the mean.
        double backround = Color.Gray.ToVector4().X;
        for (int i = 0; i < footSlidingMap.Length; i++) {
            double footSlidingValue = (footSlidingMap[i]).ToVector4().X;
            double tmp = (footSlidingValue - backround) * 2;
            result += tmp;
        }

        double maxSlidingError = footSlidingMap.Length;
        result /= maxSlidingError;
        return result;

    }
    public double[] MeasureBrightnessBatch(AnimationFrame[] frameData) {
        double[] result = new double[frameData.Length];
        // Each frame is rendered and read back in its own pass.
        for (int i = 0; i < result.Length; i++) {
            result[i] = MeasureBrightness(frameData[i]);
        }
        return result;
    }
}
