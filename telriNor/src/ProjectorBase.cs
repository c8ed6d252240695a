/*
 * Scores batches of animation poses against camera images on the GPU. Poses are packed as tiles
 * into one square render target, and each camera's background colour and depth textures are bound.
 * A subclass renders and measures each tile, and the measured sums are weighted per camera and
 * added up per pose. Per-frame state comes from PrepareFrame, which copies the scene's cameras
 * into private clones, uploads camera weights and lighting, and merges depth with colour for depth
 * video. ComputeCollisions renders a pose set, then reads one float per pose back from the
 * visibility effect's target. Subclasses choose the surface formats, the tile grid and how a pixel
 * becomes a score.
 */
using System;
using System.Collections.Generic;
using telriNor.Optics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

public abstract class ProjectorBase : EnergyFunctionBase
{
    protected readonly CharacterModel scene;
    protected readonly SkinnedCharacterRenderer renderer;
    protected readonly int unusedCountA;
    protected readonly int unusedCountB;
    protected readonly int TileWidth;
    protected readonly int TileHeight;
    public readonly int Columns;
    public readonly int Rows;
    protected readonly int PoseCount;
    protected readonly Color ClearColor;
    protected readonly SurfaceFormat TargetFormat;
    protected readonly SurfaceFormat ResultFormat;
    protected readonly RenderTarget2D OutputTarget;
    protected readonly DepthStencilBuffer DepthBuffer;
    protected readonly BlurEffectPass TileSumPass;
    protected readonly string Label;
    protected readonly float Baseline;
    protected Texture2D[] ColorTextures;
    protected Texture2D[] DepthTextures;
    protected readonly CameraEffect[] Mergers;
    protected readonly Texture2D[] MergedTextures;
    protected readonly float[] Weights;
    protected readonly ShadowPass CameraBuffers;
    protected CameraVisibilityEffect projector;
    protected readonly float[] ReadBuffer;
    protected readonly TextureBlendEffect Compositor;
    protected readonly EffectPass2 DepthWarper;
    protected readonly EffectPass2 ColorWarper;
    protected readonly EffectPass2[] Resamplers;
    protected readonly Rectangle[] Viewports;
    protected readonly List<Camera> CameraViews;
    protected readonly Vector4[] Offsets;

    /// <summary>
    /// The render target is renderSize square and holds GetTileColumns x GetTileRows tiles for
    /// poseCount poses; the flag picks the tile-sum pass's alternate techniques.
    /// </summary>
    protected ProjectorBase(CharacterModel model, int renderSize, bool useAlternateTechniques, int poseCount, string[] names)
    {
        GraphicsDevice device = model.GraphicsDevice;
        this.scene = model;
        this.PoseCount = poseCount;
        this.Columns = this.GetTileColumns(poseCount);
        this.Rows = this.GetTileRows(poseCount);
        // Integer division: a 512-pixel target with 3 columns gives 170-pixel tiles and leaves 2
        // pixels unused at the right edge.
        this.TileWidth = renderSize / this.Columns;
        this.TileHeight = renderSize / this.Rows;
        this.ClearColor = Color.TransparentBlack;
        // Colour targets hold signed values around 0.5.
        this.Baseline = 0.5f;
        this.TargetFormat = this.GetFormat(1);
        this.ResultFormat = this.GetFormat(2);
        // PreserveContents keeps this target's pixels when other targets are bound in between, so
        // tiles drawn earlier stay readable.
        this.OutputTarget = new RenderTarget2D(device, renderSize, renderSize, 1, this.ResultFormat, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        this.DepthBuffer = new DepthStencilBuffer(device, renderSize, renderSize, DepthFormat.Depth16);
        this.TileSumPass = new BlurEffectPass(device, "TileSum", SurfaceFormat.Single, this.TileWidth, this.TileHeight, this.Columns, this.Rows, useAlternateTechniques);
        this.renderer = new SkinnedCharacterRenderer(model.Character3D, this.Columns, this.Rows, model.Content, poseCount, names);
        this.CameraViews = new List<Camera>();
        // Cameras are cloned so per-frame updates go into private copies. CopyCameras later
        // overwrites these clones from scene.Cameras by index, so the scene must keep at least as
        // many cameras.
        foreach (Camera camera in model.Cameras)
        {
            this.CameraViews.Add(camera.Clone());
        }
        this.CameraBuffers = new ShadowPass(device, poseCount, model.Character3D, this.CameraViews, 0);
        this.projector = new CameraVisibilityEffect("CameraVisibility", model, poseCount, renderSize, this.Columns * this.Rows);
        // Holds one float per pose for ReadBackResults, so results passed there must not be longer
        // than poseCount.
        this.ReadBuffer = new float[poseCount];
        this.Compositor = new TextureBlendEffect(device, "PoseCompositor", SurfaceFormat.Color, this.TileWidth, this.TileHeight);
        this.DepthWarper = new EffectPass2(device, "Resample", SurfaceFormat.HalfVector4, this.TileWidth, this.TileHeight);
        this.ColorWarper = new EffectPass2(device, "Resample", SurfaceFormat.Color, this.TileWidth, this.TileHeight);
        int count = this.CameraViews.Count;
        this.Mergers = new CameraEffect[count];
        this.MergedTextures = new Texture2D[count];
        this.Resamplers = new EffectPass2[count];
        // The array has at least three entries even with fewer cameras, and every entry starts as
        // the light position with w = 1.
        this.Offsets = new Vector4[Math.Max(3, count)];
        // Each camera gets one depth merger and one resampler, sized to that camera's resolution.
        for (int i = 0; i < count; i++)
        {
            Camera camera = this.CameraViews[i];
            this.Mergers[i] = new CameraEffect(device, SurfaceFormat.HalfVector4, camera.ResolutionWidth, camera.ResolutionHeight);
            this.Resamplers[i] = new EffectPass2(device, "Resample", SurfaceFormat.Color, camera.ResolutionWidth, camera.ResolutionHeight);
        }
        for (int i = 0; i < this.Offsets.Length; i++)
        {
            this.Offsets[i] = new Vector4(model.Light.Position, 1f);
        }
    }

    protected abstract SurfaceFormat GetFormat(int size);

    protected abstract int GetTileColumns(int size);

    protected abstract int GetTileRows(int size);

    protected abstract void PrepareCharacters(AnimationFrame[] frames, ContactMapRenderer contactMap);

    protected abstract Vector4 GetLightPosition();

    protected abstract Texture2D RenderCameraBatch(int cameraIndex, AnimationFrame[] frames, int start, int count);

    protected abstract float MeasureSample(Vector4 sample, int cameraIndex);

    protected abstract float MeasureSampleUv(Vector2 sample, int cameraIndex);

    public int GetTileWidth()
    {
        return this.TileWidth;
    }

    public int GetTileHeight()
    {
        return this.TileHeight;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return this.ColorTextures;
    }

    public override void SetRenderTargets(Texture2D[] textures)
    {
        this.ColorTextures = textures;
    }

    public override Texture2D[] GetBackTargets()
    {
        return this.DepthTextures;
    }

    public override void SetBackTargets(Texture2D[] textures)
    {
        this.DepthTextures = textures;
    }

    public bool GetUseAllCameras()
    {
        return this.projector.useAllCameras;
    }

    public void SetUseAllCameras(bool value)
    {
        this.projector.useAllCameras = value;
    }

    public PoseTextureEncoder GetPoseBatch()
    {
        return this.renderer.batchSkinning.AbsPoseBatch;
    }

    public RenderTarget2D GetProjectorTarget()
    {
        return this.projector.GetTarget();
    }

    /// <summary>
    /// ReadBackResults reads whatever the visibility effect's target holds, so the pose set is
    /// rendered first.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
    {
        this.RenderPoseSet(frames);
        this.ReadBackResults(results);
    }

    /// <summary>
    /// Copies into the existing clones rather than replacing them, so the list given to ShadowPass
    /// at construction still refers to the updated objects.
    /// </summary>
    private void CopyCameras()
    {
        for (int i = 0; i < this.CameraViews.Count; i++)
        {
            this.scene.Cameras[i].CopyTo(this.CameraViews[i]);
        }
    }

    protected void RenderCharacters(AnimationFrame[] frames)
    {
        // The pose batch's weight target feeds the shadow pass, which returns a UV shift texture
        // for frames.Length poses. That texture is then handed to the renderer.
        Texture2D weightTexture = this.renderer.batchSkinning.AbsPoseBatch.WeightTarget.GetTexture();
        Texture2D uvShift = this.CameraBuffers.RenderTexture(weightTexture, frames.Length);
        this.renderer.SetUvShiftTexture(uvShift);
    }

    protected void RenderCharactersQueued(AnimationFrame[] frames)
    {
        this.RenderCharacters(frames);
    }

    public void RenderPoseSet(AnimationFrame[] frames)
    {
        this.RenderPoseFrame(frames, null);
    }

    /// <summary>
    /// Fills any null pose with a clone of the character's current pose, writing it back into the
    /// caller's frames. It then uploads all poses before the subclass draws them. A null contactMap
    /// is passed on unchanged.
    /// </summary>
    public void RenderPoseFrame(AnimationFrame[] frames, ContactMapRenderer contactMap)
    {
        this.scene.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;
        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i].pose == null)
            {
                frames[i].pose = this.scene.Character3D.CurrentPose.Clone();
            }
        }
        this.renderer.ApplyPoses(frames);
        this.PrepareCharacters(frames, contactMap);
    }

    /// <summary>
    /// Returns true only when no frame has an appearance. A frame that carries cameras throws
    /// NotSupportedException instead of just clearing the result. An empty array returns true.
    /// </summary>
    protected static bool AllPosesEmpty(AnimationFrame[] frames)
    {
        bool result = true;
        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i].appearance != null || frames[i].cameras != null)
            {
                result = false;
            }
            if (frames[i].cameras != null)
            {
                throw new NotSupportedException();
            }
        }
        return result;
    }

    /// <summary>
    /// Binds the square output target and its 16-bit depth buffer with depth test and write on,
    /// counter-clockwise faces culled and no blending. The viewport covers the whole target, so
    /// tile rectangles are given in target pixels.
    /// </summary>
    protected void SetupRenderTarget()
    {
        GraphicsDevice device = this.scene.GraphicsDevice;
        device.SetRenderTarget(0, this.OutputTarget);
        device.DepthStencilBuffer = this.DepthBuffer;
        device.RenderState.DepthBufferEnable = true;
        device.RenderState.DepthBufferWriteEnable = true;
        device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        device.RenderState.AlphaBlendEnable = false;
        device.RenderState.MultiSampleAntiAlias = false;
        Viewport viewport = device.Viewport;
        viewport.X = 0;
        viewport.Y = 0;
        viewport.Width = this.OutputTarget.Width;
        viewport.Height = this.OutputTarget.Height;
        device.Viewport = viewport;
    }

    /// <summary>
    /// Returns null until back targets are set. For depth video the merged texture is used, and it
    /// stays null for a camera until MergeDepth has run with both colour and depth set.
    /// </summary>
    protected Texture2D GetDepthTexture(int cameraIndex)
    {
        Texture2D texture = null;
        if (this.GetBackTargets() != null)
        {
            texture = this.scene.IsDepthVideo ? this.MergedTextures[cameraIndex] : this.DepthTextures[cameraIndex];
        }
        return texture;
    }

    protected Texture2D GetColorTexture(int cameraIndex)
    {
        Texture2D texture = null;
        if (this.GetRenderTargets() != null)
        {
            texture = this.ColorTextures[cameraIndex];
        }
        return texture;
    }

    /// <summary>
    /// Colour goes to the background slot and depth to the foreground slot. Either may be null
    /// while its texture array is unset.
    /// </summary>
    protected void BindTextures(int cameraIndex)
    {
        this.renderer.SetBackgroundTexture(this.GetColorTexture(cameraIndex));
        this.renderer.SetForegroundTexture(this.GetDepthTexture(cameraIndex));
    }

    /// <summary>
    /// Reads a one-pixel-wide column of results.Length floats from the visibility target, or the
    /// whole texture when its height already equals that count. Each value is added to results
    /// rather than overwriting it. Example: results of length 8 on a 16-high target reads rows 0..7
    /// of column 0.
    /// </summary>
    public void ReadBackResults(double[] results)
    {
        Rectangle region = new Rectangle(0, 0, 1, results.Length);
        Texture2D texture = this.projector.GetTarget().GetTexture();
        if (texture.Height == region.Height)
        {
            texture.GetData<float>(this.ReadBuffer);
        }
        else
        {
            texture.GetData<float>(0, region, this.ReadBuffer, 0, region.Height);
        }
        for (int i = 0; i < results.Length; i++)
        {
            results[i] += (double)this.ReadBuffer[i];
        }
        EnergyFunctionBase.Discard(results);
    }

    public virtual void OnPrepare()
    {
    }

    public override void PrepareFrame(int frameIndex, CharacterModel model)
    {
        // The base call must come first, because UpdateEffects reads the pose of the new current
        // frame. UpdateEffects copies this frame's cameras, which MergeDepth then reads.
        base.PrepareFrame(frameIndex, model);
        this.UpdateEffects();
        this.MergeDepth();
    }

    protected void UpdateEffects()
    {
        this.CopyCameras();
        this.CameraBuffers.UpdateCameras(this.CameraViews);
        this.projector.UploadCameraWeights(this.GetCurrentFrame().pose);
        this.renderer.SetLightPosition(this.scene.Light.Position);
        this.renderer.SetAmbientLight(this.scene.Light.AmbientLightIntencity);
        this.renderer.ApplyAppearance(this.scene.Character3DVisualizer.Skin.GetAppearance());
        this.renderer.RenderShadowPass();
    }

    /// <summary>
    /// Runs only for depth video with both texture arrays set. It iterates over DepthTextures, so
    /// that array must not be longer than the camera list. Each merger combines one camera's depth
    /// and colour using that camera's copied view.
    /// </summary>
    protected void MergeDepth()
    {
        if (this.scene.IsDepthVideo && this.ColorTextures != null && this.DepthTextures != null)
        {
            for (int i = 0; i < this.DepthTextures.Length; i++)
            {
                this.MergedTextures[i] = this.Mergers[i].Render(this.DepthTextures[i], this.ColorTextures[i], this.CameraViews[i]);
            }
        }
    }

    /// <summary>
    /// Merges first because, for depth video, the preview's depth input is the merged texture.
    /// </summary>
    public override Texture2D GetOutputTexture()
    {
        this.MergeDepth();
        return this.RenderPreview(this.scene.CurrentCameraIndex);
    }

    /// <summary>
    /// Renders the current pose alone into tile 0. It cuts the character's spine bounds out of the
    /// camera's colour and depth backgrounds and resamples them to tile size. It blends the three,
    /// then resamples the blend back into the bounds, masked by the depth texture.
    /// </summary>
    private Texture2D RenderPreview(int cameraIndex)
    {
        AnimationFrame[] frames = new AnimationFrame[1];
        frames[0] = new AnimationFrame();
        frames[0].pose = this.scene.Character3D.CurrentPose.Clone();
        Texture2D rendered = this.RenderCameraBatch(cameraIndex, frames, 0, 1);
        Rectangle tile = new Rectangle(0, 0, this.TileWidth, this.TileHeight);
        Rectangle bounds = CharacterScreenBounds.GetSpineBounds(this.scene.Character3D, frames[0].pose, this.scene.Cameras[cameraIndex]);
        Texture2D color = null;
        Texture2D depth = null;
        if (this.GetRenderTargets() != null)
        {
            color = this.ColorWarper.ProcessTextureRegion(this.ColorTextures[cameraIndex], tile, bounds);
        }
        if (this.GetBackTargets() != null)
        {
            depth = this.DepthWarper.ProcessTextureRegion(this.scene.IsDepthVideo ? this.MergedTextures[cameraIndex] : this.DepthTextures[cameraIndex], tile, bounds);
        }
        // Without a colour background the rendered tile stands in for both colour and depth,
        // replacing any depth crop.
        if (color == null)
        {
            color = rendered;
            depth = rendered;
        }
        // The blend receives the subclass's light position through this effect parameter.
        this.Compositor.GetEffect().Parameters[StringLookup.LoadString(-1634223005)].SetValue(this.GetLightPosition());
        Texture2D blended = this.Compositor.BlendRegion(rendered, color, depth, tile, tile);
        this.Resamplers[cameraIndex].SetMask(this.GetDepthTexture(cameraIndex));
        Texture2D result = this.Resamplers[cameraIndex].ProcessTextureRegion(blended, bounds, tile);
        // Unbinds the render target so the returned texture can be read or drawn.
        this.scene.GraphicsDevice.SetRenderTarget(0, null);
        return result;
    }

    /// <summary>
    /// Fills every tile with a jittered copy of the bind pose. Each joint rotation gets up to 0.1
    /// radians of yaw, pitch and roll, and the pose translation moves by between -2.5 and +2.5 in X
    /// and Y. A new unseeded Random makes each call differ.
    /// </summary>
    public Texture2D GenerateRandomPoses()
    {
        AnimationFrame[] frames = new AnimationFrame[this.Rows * this.Columns];
        Random random = new Random();
        for (int i = 0; i < frames.Length; i++)
        {
            frames[i] = new AnimationFrame();
            frames[i].pose = this.scene.Character3D.CurrentPose.Clone();
            for (int j = 0; j < frames[i].pose.Rotations.Length; j++)
            {
                Quaternion jitter = Quaternion.CreateFromYawPitchRoll(0.1f * (float)random.NextDouble(), 0.1f * (float)random.NextDouble(), 0.1f * (float)random.NextDouble());
                frames[i].pose.Rotations[j] = jitter * this.scene.Character3D.BindPose.Rotations[j];
                frames[i].pose.Translation = this.scene.Character3D.BindPose.Translation;
                frames[i].pose.Translation.X += 5f * (-0.5f + (float)random.NextDouble());
                frames[i].pose.Translation.Y += 5f * (-0.5f + (float)random.NextDouble());
            }
        }
        this.ComputeWeights(frames);
        this.scene.GraphicsDevice.SetRenderTarget(0, null);
        return this.OutputTarget.GetTexture();
    }

    public Texture2D GetOutputTexture2()
    {
        return this.OutputTarget.GetTexture();
    }

    /// <summary>
    /// Renders one frame for one camera into tile 0, measures it, then scales the result by the
    /// visibility effect's weight for that frame and camera.
    /// </summary>
    public double ComputeCameraScore(int cameraIndex, AnimationFrame frame)
    {
        AnimationFrame[] frames = new AnimationFrame[1];
        frames[0] = frame;
        Texture2D texture = this.RenderCameraBatch(cameraIndex, frames, 0, 1);
        Rectangle tile = new Rectangle(0, 0, this.TileWidth, this.TileHeight);
        return this.MeasureSum(tile, texture, cameraIndex) * this.projector.GetWeight(frame, cameraIndex);
    }

    /// <summary>
    /// Makes one render per frame and camera. ComputeBatchScores instead packs up to Columns × Rows
    /// frames into each render.
    /// </summary>
    public double[] ComputeScores(AnimationFrame[] frames)
    {
        double[] scores = new double[frames.Length];
        for (int i = 0; i < scores.Length; i++)
        {
            for (int cameraIndex = 0; cameraIndex < this.scene.Cameras.Count; cameraIndex++)
            {
                scores[i] += this.ComputeCameraScore(cameraIndex, frames[i]);
            }
        }
        return scores;
    }

    public double[] ComputeBatchScores(AnimationFrame[] frames)
    {
        double[] scores = new double[frames.Length];
        int tilesPerBatch = this.Columns * this.Rows;
        // Example: 4 × 4 tiles and 20 frames give 2 batches, with the second batch rendering 4
        // frames.
        int batchCount = (int)Math.Ceiling((double)((float)frames.Length / (float)tilesPerBatch));
        for (int cameraIndex = 0; cameraIndex < this.scene.Cameras.Count; cameraIndex++)
        {
            int frameIndex = 0;
            for (int batch = 0; batch < batchCount; batch++)
            {
                int remaining = frames.Length - frameIndex;
                int count = Math.Min(tilesPerBatch, remaining);
                Texture2D texture = this.RenderCameraBatch(cameraIndex, frames, frameIndex, count);
                // Tiles are read row by row, matching frame order. frameIndex keeps counting past
                // the end, so the last batch's empty tiles are skipped, and it restarts at 0 for
                // each camera.
                for (int row = 0; row < this.Rows; row++)
                {
                    for (int column = 0; column < this.Columns; column++)
                    {
                        if (frameIndex < frames.Length)
                        {
                            Rectangle tile = new Rectangle(column * this.TileWidth, row * this.TileHeight, this.TileWidth, this.TileHeight);
                            scores[frameIndex] += this.MeasureSum(tile, texture, cameraIndex) * this.projector.GetWeight(frames[frameIndex], cameraIndex);
                        }
                        frameIndex++;
                    }
                }
            }
        }
        return scores;
    }

    /// <summary>
    /// Chooses the decoding by the output target's format rather than the given texture's. It sums
    /// one score per pixel and divides the total by 4.
    /// </summary>
    protected double MeasureSum(Rectangle region, Texture2D texture, int cameraIndex)
    {
        float sum = 0f;
        float divisor = 4f;
        int pixelCount = region.Width * region.Height;
        SurfaceFormat format = this.OutputTarget.Format;
        if (format == SurfaceFormat.Color)
        {
            Color[] pixels = new Color[pixelCount];
            texture.GetData<Color>(0, region, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                // Colour channels lie in 0..1, so each sample is centred on Baseline and doubled
                // into -1..1. A sample measuring 0.75 adds 0.5.
                sum += (this.MeasureSample(pixels[i].ToVector4(), cameraIndex) - this.Baseline) * 2f;
            }
            sum /= divisor;
        }
        else if (format == SurfaceFormat.Single)
        {
            float[] pixels = new float[pixelCount];
            texture.GetData<float>(0, region, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                // Single-channel targets already hold scores and are summed as read.
                sum += pixels[i];
            }
            sum /= divisor;
        }
        else if (format == SurfaceFormat.HalfVector4)
        {
            HalfVector4[] pixels = new HalfVector4[pixelCount];
            texture.GetData<HalfVector4>(0, region, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                sum += this.MeasureSample(pixels[i].ToVector4(), cameraIndex);
            }
            sum /= divisor;
        }
        else if (format == SurfaceFormat.HalfVector2)
        {
            HalfVector2[] pixels = new HalfVector2[pixelCount];
            texture.GetData<HalfVector2>(0, region, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                // Two-channel targets use the UV measure instead of the four-channel one.
                sum += this.MeasureSampleUv(pixels[i].ToVector2(), cameraIndex);
            }
            sum /= divisor;
        }
        else if (format == SurfaceFormat.Vector4)
        {
            Vector4[] pixels = new Vector4[pixelCount];
            texture.GetData<Vector4>(0, region, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                sum += this.MeasureSample(pixels[i], cameraIndex);
            }
            sum /= divisor;
        }
        else
        {
            throw new NotSupportedException();
        }
        return sum;
    }

    public Rectangle[] GetViewports()
    {
        return this.Viewports;
    }
}
