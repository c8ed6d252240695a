using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework;
using telriNor.Optics;

/// <summary>
/// This class is used to render the Skin on the GPU.
/// </summary>
public sealed class MultiViewRenderer : EnergyFunctionBase
{
    private CharacterModel model;     //character attached to
    private SkinnedCharacterRenderer skinRenderer; // Effect for Skin GPU Rendering

    private int reductionX;
    private int reductionY;


    private int resolutionWidth;
    private int resolutionHeight;

    public readonly int TilesPerRow;
    public readonly int TilesPerColumn;
    private readonly int cameraSetCount; // Number of CameraSets
    private ColorWriteChannels[] writeChannels; // Color channels written for each chunk of poses
    private readonly Color clearColor; // Clear Color
    private readonly int batchSize;  // Number of poses that can be processed per 'call'

    private readonly int dilation;

    private RenderTarget2D renderTarget; // render target holding final result (and intermediate) for pose partition pile 

    private DepthStencilBuffer depthBuffer; // Basic shared DepthBuffer for rendering pose partition pile

    private BlurEffectPass blurPass;

    private string debugText;

    private Texture2D[] colorTextures; // Current RGB Camera image for each CameraSet

    private EffectPass2[] colorSmoothers;
    private Texture2D[] smoothedColorTextures; // Smoothed out RGB camera image for each CameraSet
    private Texture2D[] depthTextures; // Current depth / segmentation image for camera sets

    private EffectPass2[] depthSmoothers;
    private Texture2D[] smoothedDepthTextures; // Smoothed out depth / segmentation camera sets

    private CameraEffect[] cameraEffects;
    private Texture2D[] compositedDepthTextures;


    private float[] surfaceData; // Array of floats for surface to array conversion
    private ScreenSpaceTileRenderer tileRenderer;

    private float[] readback; // Array of floats for surface to array conversion

    private TextureBlendEffect blendEffect;
    private PoseAtlasRenderer atlasRenderer;
    private List<Camera> cameras; // Cameras used while rendering the poses.

    bool clearBetweenPasses;

    // Get Rendering Resolution
    public int GetResolutionWidth() { return resolutionWidth; }
    public int GetResolutionHeight() { return resolutionHeight; }




    // Virtual Setters and Getters to enable proper inheritance

    public override Texture2D[] GetRenderTargets()
    {
        return colorTextures;
    }

    public override void SetRenderTargets(Texture2D[] value)
    {
        colorTextures = value;
    }

    public override Texture2D[] GetBackTargets()
    {
        return depthTextures;
    }

    public override void SetBackTargets(Texture2D[] value)
    {
        depthTextures = value;
    }


    /// <summary>
    /// Return the projection batch composed of all poses rendered
    /// </summary>
    public PoseTextureEncoder GetPoseBatch()
    {
        return skinRenderer.batchSkinning.AbsPoseBatch;
    }

    /// <summary>
    /// Enable low level debug capabilities of the Rendering Code
    /// </summary>
    private static bool Debug()
    {
        return false;
    }

    /// <summary>
    /// Configure the GPU Effect Files
    /// </summary>
    private void SetUpMetaballs()
    {
        AnimationFrame[] target = new AnimationFrame[cameraSetCount]; // One target per CameraSet

        for (int i = 0; i < target.Length; i++)
        {
            target[i] = new AnimationFrame();
            target[i].pose = model.Character3D.BindPose.Clone();
        }

        skinRenderer.SetLightPosition(model.Light.Position); // Set LightSource to proper position
        skinRenderer.SetAmbientLight(model.Light.AmbientLightIntencity); // Set Ambient Intensity to proper level
        skinRenderer.ApplyAppearance(model.Character3DVisualizer.Skin.GetAppearance()); // Setup Effect File with proper Skin reference
        skinRenderer.RenderShadowPass();
        skinRenderer.ApplyPoses(target);
    }

    /// <summary>
    /// Main interface to this class. Given an array of poses, render them for all
    /// camera sets and accumulate the results.
    /// </summary>
    /// <param name="frames"></param>
    /// <param name="results"></param>
    public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
    {
        RenderBatches(frames);
        ReadGradient(results);
    }

    private void CopyCameras()
    {
        for (int i = 0; i < cameras.Count; i++)
        {
            model.Cameras[i].CopyTo(cameras[i]);
        }
    }

    /// <summary>
    /// Given an array of poses, render them to the corresponding textures in a 
    /// partition pile and compute the photo consistency
    /// </summary>
    /// <param name="array"></param>
    public void RenderBatches(AnimationFrame[] array)
    {
        skinRenderer.ApplyPoses(array); // Send the poses to the GPU

        model.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;
        bool isAbsolute = isAbsolutePoseBatch(array);

        // This is a ceiling division: 70 poses with a batchSize of 32 give 3 batches, and the last
        // batch holds 6 poses.
        int batches = array.Length / batchSize;
        if (array.Length % batchSize > 0) // Determine how many batches
            batches++;

        for (int batch = 0; batch < batches; batch++)
        {
            int offset = batchSize * batch; // Determine which pose we are at
            int count = Math.Min(batchSize, array.Length - offset); // Number of poses left

            // Render the poses to screen
            RenderTarget2D result;
            // A single pose with its own cameras or appearance sends the whole batch down the
            // slower per-pose path.
            if (isAbsolute) result = RenderAbsoluteCameraParallel(array, offset, count);
            else result = RenderFZPile(array, offset, count);


            // What chunk (in # poses) is that in the array?
            int chunk = batchSize / writeChannels.Length;
            int chunkOffset = chunk * batch;
            // Determine photoconsistency in the render texture
            tileRenderer.DrawTile((TextureSurface)result, chunkOffset);
        }
    }

    /// <summary>
    /// Returns true for an empty array. Returns false if any pose carries an appearance or cameras.
    /// </summary>
    private static bool isAbsolutePoseBatch(AnimationFrame[] array)
    {
        bool isAbsolute = true;
        for (int r = 0; r < array.Length; r++)
        {
            if (array[r].appearance != null || array[r].cameras != null)
            {
                isAbsolute = false;
            }
        }
        return isAbsolute;
    }

    /// <summary>
    /// Configure the graphics device for pose partition pile rendering
    /// </summary>
    private void SetUpPileRendering()
    {
        model.GraphicsDevice.SetRenderTarget(0, renderTarget);             // The color output buffer
        model.GraphicsDevice.DepthStencilBuffer = depthBuffer;          // The depth buffer			

        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        model.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;

        // One/One additive blending lets every camera's render add into the same tile. The target
        // is therefore cleared once per batch, not once per camera.
        model.GraphicsDevice.RenderState.AlphaBlendEnable = true;
        model.GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
        model.GraphicsDevice.RenderState.SourceBlend = Blend.One;
        model.GraphicsDevice.RenderState.DestinationBlend = Blend.One;

        Viewport viewport = model.GraphicsDevice.Viewport;
        viewport.X = 0;
        viewport.Y = 0;
        viewport.Width = renderTarget.Width;
        viewport.Height = renderTarget.Height;
        model.GraphicsDevice.Viewport = viewport;
    }


    /// <summary>
    /// Set up uniforms for rendering
    /// </summary>
    private void SetSamplers(int cameraIndex)
    {
        Texture2D colorTexture = null;
        Texture2D depthTexture = null;


        if (GetRenderTargets() != null)
        {
            colorTexture = smoothedColorTextures[cameraIndex];
        }

        if (GetBackTargets() != null)
        {
            depthTexture = (model.IsDepthVideo) ? compositedDepthTextures[cameraIndex] : smoothedDepthTextures[cameraIndex];
        }

        skinRenderer.SetBackgroundTexture(colorTexture);
        skinRenderer.SetForegroundTexture(depthTexture);
    }

    /// <summary>
    /// Renders the poses one at a time, with per-pose cameras and appearance.
    /// </summary>
    /// <param name="collection"></param>
    /// <param name="offset"></param>
    /// <param name="poseCount"></param>
    private RenderTarget2D RenderFZPile(AnimationFrame[] collection, int offset, int poseCount)
    {
        SetUpPileRendering();
        // Only colour is cleared here. Depth is cleared per chunk below, because the chunks share
        // one depth buffer but write different colour channels; without that clear, an earlier
        // chunk's depth would hide the next chunk's poses.
        model.GraphicsDevice.Clear(ClearOptions.Target, clearColor, 1.0f, 0);

        for (int camera = 0; camera < cameras.Count; camera++)
        {
            SetSamplers(camera); //Samplers

            for (int chunk = 0; chunk < writeChannels.Length; chunk++)
            {
                model.GraphicsDevice.RenderState.ColorWriteChannels = writeChannels[chunk];
                model.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1.0f, 0);

                // Chunk c covers the poses from offset + c * TilesPerColumn * TilesPerRow. With
                // 4x4 tiles, chunk 2 starts 32 poses after offset.
                int chOffset = offset + chunk * TilesPerColumn * TilesPerRow;
                for (int z = 0; z < TilesPerColumn; z++)
                {
                    int zOffset = chOffset + z * TilesPerRow;
                    for (int x = 0; x < TilesPerRow; x++)
                    {
                        int target = zOffset + x;
                        // Tiles past the last pose of a partial batch are left empty.
                        if (target < offset + poseCount)
                        {
                            // A pose's own cameras overwrite the shared camera objects, and they
                            // stay there for later poses in the batch that have none. The
                            // resolution is reset because the copied camera brings its own.
                            if (collection[target].cameras != null)
                            {
                                collection[target].cameras[camera].CopyTo(cameras[camera]);
                                cameras[camera].ResolutionWidth = resolutionWidth;
                                cameras[camera].ResolutionHeight = resolutionHeight;
                            }
                            // An applied appearance likewise stays in effect for the poses that
                            // follow.
                            if (collection[target].appearance != null) skinRenderer.ApplyAppearance(collection[target].appearance);
                            Camera cameraGot = cameras[camera];
                            skinRenderer.SetCamera(cameraGot.View, cameraGot.Projection, cameraGot.Position, cameraGot.Direction);
                            // Here each pose is drawn as its own single instance and pass, because
                            // its camera or appearance can differ from its neighbours'.
                            skinRenderer.DrawInstances(target, 1);
                            skinRenderer.EndPass();
                        }
                    }
                }
            }
        }

        // These states are restored so that the blur pass and later full-screen passes are not
        // masked to one channel or depth-tested.
        model.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.DepthStencilBuffer = null;

        // At most one channel's worth of tiles is blurred, because every chunk shares the same
        // tile positions.
        int maximum = Math.Min(poseCount, TilesPerColumn * TilesPerRow);
        return blurPass.RenderPrimaryPass((TextureSurface)renderTarget, maximum);
    }

    private RenderTarget2D RenderAbsoluteCameraParallel(AnimationFrame[] collection, int offset, int poseCount)
    {
        SetUpPileRendering();
        model.GraphicsDevice.Clear(clearColor);

        // Camera 0 opens the pass, and the other cameras are switched in with their index and the
        // total camera count. All poses share these cameras in this path.
        skinRenderer.BeginCameraPass(cameras[0].View, cameras[0].Projection, cameras[0].Position, cameras[0].Direction, 0, cameras.Count);

        for (int camera = 0; camera < cameras.Count; camera++)
        {
            SetSamplers(camera); //Samplers
            if (camera > 0)
            {
                skinRenderer.ApplyCameraParameters(cameras[camera].View, cameras[camera].Projection, cameras[camera].Position, cameras[camera].Direction, camera, cameras.Count);
            }
            for (int j = 0; j < writeChannels.Length; j++)
            {
                int start = offset + j * TilesPerColumn * TilesPerRow;
                // Example with 40 poses and 16 tiles: chunks 0 to 3 get 16, 16, 8 and -8 poses,
                // and the chunk with -8 is skipped.
                int count = Math.Min(TilesPerColumn * TilesPerRow, poseCount - j * TilesPerColumn * TilesPerRow);

                if (count > 0)
                {

                    model.GraphicsDevice.RenderState.ColorWriteChannels = writeChannels[j];

                    // Depth is cleared before every chunk except the first of the first camera,
                    // which the clear above already covers.
                    if (j > 0 || camera > 0)
                    {
                        model.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1.0f, 0);
                    }

                    skinRenderer.DrawInstances(start, count);
                }
            }
        }
        skinRenderer.EndPass();


        model.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.DepthStencilBuffer = null;

        int maximum = Math.Min(poseCount, TilesPerColumn * TilesPerRow);
        return blurPass.RenderPrimaryPass((TextureSurface)renderTarget, maximum);
    }

    /// <summary>
    /// From the currently rendered candidates, compute
    /// the photoconsistency for each one and store the results in double[] in an 
    /// order relative to the poses provided.
    /// </summary>
    /// <param name="results"></param>
    public void ReadGradient(double[] results)
    {
        // The sums are normalised by a quarter of the pixel count; for example, 640x480 gives
        // 76800.
        double pixelNormalizer = resolutionWidth * resolutionHeight / 4;
        int batches = (int)Math.Ceiling((float)results.Length / (float)batchSize);
        // This is a one-texel-wide column with one row per tile per batch. Each texel holds four
        // floats, one per write channel.
        Rectangle rect = new Rectangle(0, 0, 1, TilesPerRow * TilesPerColumn * batches);

        // It is assumed that a batch job is executed before this.
        Texture2D target = tileRenderer.GetTarget().GetTexture();

        // The whole texture is read when its height matches exactly. Otherwise only the rows for
        // this many batches are read, at four floats per texel.
        if (target.Height == rect.Height)
        {
            target.GetData<float>(readback);
        }
        else
        {
            target.GetData<float>(0, rect, readback, 0, rect.Height * 4);
        }

        for (int chunk = 0; chunk < batches; chunk++)
        {
            for (int j = 0; j < writeChannels.Length; j++)
            {
                for (int z = 0; z < TilesPerColumn * TilesPerRow; z++)
                {
                    // Tile z in channel j of batch `chunk` belongs to pose batchSize * chunk +
                    // tiles * j + z. Its value sits at readback[tiles * 4 * chunk + z * 4 + j].
                    // With 16 tiles, pose 37 of batch 0 is read from index 22.
                    int poseIndex = batchSize * chunk + TilesPerColumn * TilesPerRow * j + z;
                    int chunkIndex = z * 4 + j;
                    int actualIndex = TilesPerColumn * TilesPerRow * 4 * chunk + chunkIndex;
                    // Slots past the last pose in the final batch are ignored.
                    if (poseIndex < results.Length)
                    {
                        float c = readback[actualIndex];
                        double e = c / pixelNormalizer;
                        // Scores are added to the values already in results, so the caller must
                        // pass in zeros or running totals.
                        results[poseIndex] += e;
                    }
                }
            }
        }


        // Clearing the tile target means a render batch must come before every read.
        tileRenderer.ClearTarget();
        EnergyFunctionBase.Discard(results);
    }

    /// <summary>
    /// Smoothers and their output array are recreated only when the number of source images
    /// changes. A null source leaves the previous smoothed images in place.
    /// </summary>
    private void SmoothTextures(Texture2D[] source, ref EffectPass2[] smoothers, ref Texture2D[] smoothed)
    {
        if (source == null) return;

        if (smoothers == null || smoothers.Length != source.Length)
        {
            smoothers = new EffectPass2[source.Length];
            for (int i = 0; i < smoothers.Length; i++)
            {
                // Depth video is kept as single floats so that depth values are not quantised to
                // 8-bit colour.
                SurfaceFormat format = model.IsDepthVideo ? SurfaceFormat.Single : SurfaceFormat.Color;

                smoothers[i] = new EffectPass2(model.GraphicsDevice, StringLookup.LoadString(-1634234877), format, resolutionWidth, resolutionHeight);
                if (model.IsDepthVideo)
                {
                    smoothers[i].GetEffect().CurrentTechnique = smoothers[i].GetEffect().Techniques[StringLookup.LoadString(-1634223052)];
                }

            }

            smoothed = new Texture2D[source.Length];
        }

        #region Smooth Texture over Depth (default) (Normal Version)
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;

        // The depth buffer is detached for the full-screen smoothing passes and restored
        // afterwards. The depth states are re-enabled unconditionally.
        DepthStencilBuffer old = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = null;

        for (int i = 0; i < smoothers.Length; i++)
        {
            // A source that already has the smoother target's size is used as-is, without a
            // smoothing pass.
            if (smoothers[i].GetTarget().Width == source[i].Width && smoothers[i].GetTarget().Height == source[i].Height)
            {
                smoothed[i] = source[i];
            }
            else
            {
                smoothed[i] = smoothers[i].Apply(source[i]);
            }

        }

        model.GraphicsDevice.SetRenderTarget(0, null);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        model.GraphicsDevice.DepthStencilBuffer = old;

        #endregion
    }

    /// <summary>
    /// The base update runs first, then the input images are refreshed, and then the lights,
    /// appearance and cameras are reapplied from the model.
    /// </summary>
    public override void PrepareFrame(int index, CharacterModel character)
    {
        base.PrepareFrame(index, character);
        UpdateInputTextures();
        ResetLighting();
    }

    private void ResetLighting()
    {
        CopyCameras();

        skinRenderer.SetLightPosition(model.Light.Position); // Reset Light Source
        skinRenderer.SetAmbientLight(model.Light.AmbientLightIntencity);  // Reset Ambient Light Source
        skinRenderer.ApplyAppearance(model.Character3DVisualizer.Skin.GetAppearance());
        skinRenderer.RenderShadowPass();
    }

    private void UpdateInputTextures()
    {
        SmoothTextures(colorTextures, ref colorSmoothers, ref smoothedColorTextures);
        SmoothTextures(depthTextures, ref depthSmoothers, ref smoothedDepthTextures);
        if (model.IsDepthVideo && colorTextures != null && depthTextures != null)
        {
            if (cameraEffects == null || cameraEffects.Length != colorTextures.Length)
            {
                cameraEffects = new CameraEffect[colorTextures.Length];
                compositedDepthTextures = new Texture2D[colorTextures.Length];
                for (int i = 0; i < colorTextures.Length; i++)
                {
                    cameraEffects[i] = new CameraEffect(model.GraphicsDevice, SurfaceFormat.Single, resolutionWidth, resolutionHeight);
                }
            }

            for (int i = 0; i < depthTextures.Length; i++)
            {
                // A depth image at the render resolution is composited raw. Otherwise the smoother
                // outputs, which are at the render resolution, are used for both colour and depth.
                if (depthTextures[i].Width == resolutionWidth && depthTextures[i].Height == resolutionHeight)
                {
                    compositedDepthTextures[i] = cameraEffects[i].Render(depthTextures[i], colorTextures[i], cameras[i]);
                }
                else
                {
                    compositedDepthTextures[i] = cameraEffects[i].Render(depthSmoothers[i].GetTarget().GetTexture(), colorSmoothers[i].GetTarget().GetTexture(), cameras[i]);
                }

            }
        }
    }

    /// <summary>
    /// Return a 2d image of the pose at the current position
    /// </summary>
    public override Texture2D GetOutputTexture()
    {
        // The camera images are refreshed first, because RenderComposite reads the smoothed and
        // composited arrays.
        UpdateInputTextures();
        return RenderComposite(0);  // Render for the first camera
    }

    /// <summary>
    /// Renders the current pose for a given camera set and blends it with
    /// the camera images. Returns the blended texture.
    /// </summary>
    /// <param name="cameraIndex"></param>
    private Texture2D RenderComposite(int cameraIndex)
    {
        AnimationFrame[] target = new AnimationFrame[1];           // A single pose

        target[0] = new AnimationFrame();
        target[0].pose = model.Character3D.CurrentPose.Clone();

        Texture2D singularTexture = RenderPoses(cameraIndex, target, 1);   // Render out final pose collection

        Texture2D colorTexture = null;
        Texture2D depthTexture = null;
        if (GetRenderTargets() != null)
        {
            colorTexture = smoothedColorTextures[cameraIndex];
        }

        if (GetBackTargets() != null)
        {
            depthTexture = (model.IsDepthVideo) ? compositedDepthTextures[cameraIndex] : smoothedDepthTextures[cameraIndex];
        }

        // With no camera image, the render is blended with itself.
        if (colorTexture == null)
        {
            colorTexture = singularTexture;
            depthTexture = singularTexture;
        }

        Rectangle rect = new Rectangle(0, 0, resolutionWidth, resolutionHeight);
        Rectangle helperRect = new Rectangle(0, 0, blendEffect.GetWidth(), blendEffect.GetHeight());
        Texture2D compositeTexture = blendEffect.BlendRegion(singularTexture, colorTexture, depthTexture, helperRect, rect);

        model.GraphicsDevice.SetRenderTarget(0, null);

        return compositeTexture;
    }

    /// <summary>
    /// Test function rendering randomly perturbed copies of the current pose
    /// </summary>
    public Texture2D RenderRandomPoses()
    {
        // Exactly one channel's worth of tiles is filled.
        AnimationFrame[] target = new AnimationFrame[TilesPerColumn * TilesPerRow];

        Random r = new Random();

        for (int i = 0; i < target.Length; i++)
        {
            target[i] = new AnimationFrame();
            target[i].pose = model.Character3D.CurrentPose.Clone();
            for (int j = 0; j < target[i].pose.Rotations.Length; j++)
            {
                // Each joint is set to the bind rotation turned by up to 0.1 radians about each
                // axis. The root is shifted by up to ±2.5 in X and Y from the bind translation.
                Quaternion rand = Quaternion.CreateFromYawPitchRoll(.1f * (float)r.NextDouble(), .1f * (float)r.NextDouble(),
                   .1f * (float)r.NextDouble());
                target[i].pose.Rotations[j] = rand * model.Character3D.BindPose.Rotations[j];
                target[i].pose.Translation = model.Character3D.BindPose.Translation;
                target[i].pose.Translation.X += 5 * (-0.5f + (float)r.NextDouble());
                target[i].pose.Translation.Y += 5 * (-0.5f + (float)r.NextDouble());
            }
        }

        ComputeWeights(target);
        model.GraphicsDevice.SetRenderTarget(0, null);
        return renderTarget.GetTexture();
    }

    /// <summary>
    /// Return the Render Target that represents the 2D appearance of everything
    /// in the Render Texture. Used as a debug
    /// </summary>
    public Texture2D GetOutputTexture3()
    {
        return renderTarget.GetTexture();
    }

    /// <summary>
    /// Render the given poses. The results are located in the RenderTarget2D.
    /// Returns a Texture2D representing the results.
    /// </summary>
    /// <param name="cameraIndex"></param>
    /// <param name="frames"></param>
    /// <param name="count"></param>
    private Texture2D RenderPoses(int cameraIndex, AnimationFrame[] frames, int count)
    {
        return RenderPoseRange(cameraIndex, frames, 0, count);

    }



    /// <summary>
    /// Renders given poses within the Pose Partition Pile Approach. Results are stored
    /// in the RenderTarget2D. Returns a Texture2D representing the rendered contents.
    /// </summary>
    /// <param name="cameraIndex"></param>
    /// <param name="frames"></param>
    /// <param name="start"></param>
    /// <param name="count"></param>
    private Texture2D RenderPoseRange(int cameraIndex, AnimationFrame[] frames, int start, int count)
    {

        Texture2D colorTexture = null;
        Texture2D depthTexture = null;
        if (GetRenderTargets() != null)
        {
            colorTexture = smoothedColorTextures[cameraIndex];
        }

        if (GetBackTargets() != null)
        {
            depthTexture = (model.IsDepthVideo) ? compositedDepthTextures[cameraIndex] : smoothedDepthTextures[cameraIndex];
        }

        skinRenderer.SetBackgroundTexture(colorTexture);
        skinRenderer.SetForegroundTexture(depthTexture);


        // This copies the model's cameras back over the shared ones, which drops any per-pose
        // camera left by an earlier batch.
        ResetLighting();
        skinRenderer.ApplyPoses(frames);


        model.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;

        bool isAbsolute = isAbsolutePoseBatch(frames);

        if (isAbsolute)
            RenderAbsoluteCameraParallel(frames, start, count);
        else
            RenderFZPile(frames, start, count);

        model.GraphicsDevice.SetRenderTarget(0, null);

        return renderTarget.GetTexture();
    }


    /// <summary>
    /// Compute the photoconsistency of a specific pose. camIndex picks the textures bound first;
    /// the pile adds every camera's render, so the score covers all cameras.
    /// Used for Local Optimization.
    /// </summary>
    /// <param name="camIndex"></param>
    /// <param name="testPose"></param>
    public double ScoreView(int camIndex, AnimationFrame testPose)
    {
        AnimationFrame[] singleton = new AnimationFrame[1];
        singleton[0] = testPose;
        Texture2D test = RenderPoses(camIndex, singleton, 1);
        Rectangle targetTest = new Rectangle(0, 0, resolutionWidth, resolutionHeight);
        return AverageRegion(targetTest, test);
    }

    /// <summary>
    /// Compute the photoconsistency of a given array of poses for all CameraSets
    /// </summary>
    /// <param name="frames"></param>
    public double[] ScorePoses(AnimationFrame[] frames)
    {
        double[] scores = new double[frames.Length];

        for (int i = 0; i < scores.Length; i++)
        {
            // One render draws the pose for every camera and adds their tiles, so each pose is
            // scored once.
            scores[i] = ScoreView(0, frames[i]);
        }

        return scores;
    }


    public double[] ScorePosesTiled(AnimationFrame[] frames)
    {


        double[] results = new double[frames.Length];

        // Determine how many tiles to pass each time in.

        int tilesPerBatch = TilesPerRow * TilesPerColumn;
        // This is a ceiling division: 20 poses on a 4x4 grid need 2 renders per camera.
        int batches = (int)Math.Ceiling((float)frames.Length / (float)tilesPerBatch);

        int count = 0;
        // Do loop for EACH camera
        for (int camera = 0; camera < model.Cameras.Count; camera++)
        {

            for (int j = 0; j < batches; j++)
            {
                int remaining = (frames.Length - count); // Determine which pose we are at
                int posesInBatch = Math.Min(tilesPerBatch, remaining); // Number of poses left

                Texture2D tiledTexture = RenderPoseRange(camera, frames, count, posesInBatch);

                for (int y = 0, index = 0; y < TilesPerColumn; y++)
                {
                    for (int x = 0; x < TilesPerRow; x++, index++)
                    {
                        if (count < frames.Length)
                        {
                            // Tiles are laid out row-major at tile-size steps, matching the pose
                            // order used when the pile is rendered.
                            Rectangle target = new Rectangle(x * resolutionWidth, y * resolutionHeight, resolutionWidth, resolutionHeight);
                            results[count] += AverageRegion(target, tiledTexture);
                        }
                        count++;

                    }
                }

            }

            count++; // Increment Past this one.
        }
        return results;
    }

    private double AverageRegion(Rectangle target, Texture2D texture2D)
    {
        // Get Color data
        float val = 0;
        int pixelCount = (target.Width * target.Height);

        // Only HalfVector4 and Vector4 targets are supported. The score is the mean of the red
        // channel over the region.
        if (renderTarget.Format == SurfaceFormat.Color) throw new NotImplementedException();

        if (renderTarget.Format == SurfaceFormat.HalfVector4)
        {
            var data = new HalfVector4[pixelCount];
            texture2D.GetData(
                        0,
                        target,
                        data,
                        0,
                        data.Length);


            for (int i = 0; i < data.Length; i++)
            {
                float s = data[i].ToVector4().X;
                val += s;
            }

            val /= data.Length;
        }
        else if (renderTarget.Format == SurfaceFormat.Vector4)
        {
            var data = new Vector4[pixelCount];
            texture2D.GetData(
                        0,
                        target,
                        data,
                        0,
                        data.Length);

            for (int i = 0; i < data.Length; i++)
            {
                float s = data[i].X;
                val = val + s;
            }
            val /= data.Length;
        }
        else
        {
            throw new NotImplementedException();
        }
        return val;
    }

    public Rectangle[] GetRegions()
    {
        return atlasRenderer.ComputeRectangles();
    }
}
