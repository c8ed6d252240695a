/*
 * Evaluates many candidate camera setups against the 2D marker measurements of every frame in the
 * project's region of interest on the GPU, giving one accumulated value per setup. The constructor
 * splits the frames into batches no wider than the maximum texture width, uploads each batch's
 * measurements as a texture and fills the occlusion masks. RenderBatches then uploads the
 * candidate cameras and renders each batch into a target with one column per frame and one row per
 * reprojection. Each row is reduced to one value, which is added into the caller's output.
 * UpdateOcclusionMasks can be called again after frame flags change.
 */
#region Using Declarations
using System;

using Microsoft.Xna.Framework.Graphics;

using telriNor.MotionCapture;
using telriNor.Optics;
using telriNor.XnaIntegration;

using Microsoft.Xna.Framework;
#endregion

/// <summary>
/// A batch of frames of marker reprojections
/// </summary>
public sealed class MarkerReprojectionBatch
    : PostProcessEffect
{
    #region Embedded Types
    /// <summary>
    /// Marker reprojection batch shader parameters
    /// </summary>
    class MarkerReprojectionBatchParameters
    {
        /// <summary>
        /// Negative, zero and positive epsilons to fix GPU weirdness
        /// </summary>
        public EffectParameter
            Epsilon,
            NegativeEpsilon,
            PositiveEpsilon;

        /// <summary>
        /// Number of cameras
        /// </summary>
        public EffectParameter CamerasCount;

        /// <summary>
        /// Number of cameras that the current graphics device supports
        /// </summary>
        public EffectParameter MaxCamerasCount;

        /// <summary>
        /// Image resolution
        /// </summary>
        public EffectParameter
            ResolutionWidth,
            ResolutionHeight;

        /// <summary>
        /// Clean marker coordinates
        /// </summary>
        public EffectParameter Markers2DTexture;

        /// <summary>
        /// Binary occlusion mask,
        /// one value per camera and per frame
        /// </summary>
        public EffectParameter OcclusionMaskTexture;

        /// <summary>
        /// Model-view-projection matrices
        /// </summary>
        public EffectParameter ViewProjectionTexture;

        /// <summary>
        /// Inverted model-view-projection matrices
        /// </summary>
        public EffectParameter InverseViewProjectionTexture;

        /// <summary>
        /// Positions of the cameras for all of the target frames
        /// </summary>
        public EffectParameter CameraPositionTexture;

        /// <summary>
        /// Sync delays for all of the target frames and all of the target cameras
        /// </summary>
        public EffectParameter SyncDelayTexture;

        /// <summary>
        /// Shader technique for 6 cameras
        /// </summary>
        public EffectTechnique Technique6Cameras;

        /// <summary>
        /// Shader technique for 5 cameras
        /// </summary>
        public EffectTechnique Technique5Cameras;

        /// <summary>
        /// Shader technique for 4 cameras
        /// </summary>
        public EffectTechnique Technique4Cameras;

        /// <summary>
        /// Shader technique for 3 cameras
        /// </summary>
        public EffectTechnique Technique3Cameras;

        /// <summary>
        /// Shader technique for 2 cameras
        /// </summary>
        public EffectTechnique Technique2Cameras;

        /// <summary>
        /// Shader technique for arbitrary number of cameras
        /// </summary>
        public EffectTechnique TechniqueAnyCameras;
    }
    #endregion
    /// <summary>
    /// Effect parameters and techniques, filled from the effect by BindFields in the constructor.
    /// </summary>
    MarkerReprojectionBatchParameters _pars =
        new MarkerReprojectionBatchParameters();


    #region Constructors and Internals
    /// <summary>
    /// Initializes an object of class MarkerReprojectionBatch
    /// </summary>
    public MarkerReprojectionBatch(
        GraphicsDevice device, Project motionProject,
        int reprojectionsCount,
        int[] activeCameraIndices)
        : base(device, @"MarkerReprojectionBatch",
        SurfaceFormat.Single,
        MaxFramesInBatch(motionProject, device),
        reprojectionsCount)
    {
        // A null camera list means every project camera in order, e.g. 0, 1, 2 for three cameras;
        // the parameter is reassigned so the rest of the constructor uses the same array.
        _cameraIndices = activeCameraIndices ??
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Range(0, motionProject.Cameras.Count));
        activeCameraIndices = _cameraIndices;
        BindFields(_pars, effect);
        // The limit is read from the effect itself, so this check must come after BindFields.
        if (_cameraIndices.Length > _pars.MaxCamerasCount.GetValueInt32())
            throw new ArgumentOutOfRangeException(
                @"motionProject",
                string.Format(
                    @"{0} maximal cameras count supported by BatchReprojectMarkersDriver",
                    _pars.MaxCamerasCount.GetValueInt32()));

        _motionProject = motionProject;
        _reprojectionsCount = reprojectionsCount;
        _framesCount = motionProject.RegionOfInterest.FramesCount;

        _framesPerBatch = MaxFramesInBatch(motionProject, device);

        // E.g. 10000 frames with 4096 frames per batch gives 3 batches, the last holding 10000 - 2
        // * 4096 = 1808 frames.
        _batchesCount = (int) System.Math.Ceiling(
            (float) _framesCount / _framesPerBatch);
        _measurements = new Vector2[_batchesCount][];
        _measurementTextures = new Texture2D[_batchesCount];

        _occlusionData = new float[_batchesCount][];
        _occlusionTextures = new Texture2D[_batchesCount];
        
        for (int b = 0; b < _batchesCount; b++)
        {
            int framesLeft = _framesCount - b * _framesPerBatch;
            int framesInCurrentBatch = System.Math.Min(
                _framesPerBatch, framesLeft);

            // Every batch, including a short last one, is sized to the full batch width; unused
            // texels and frames without points stay Vector2.Zero.
            _measurements[b] = new Vector2[_framesPerBatch * activeCameraIndices.Length];
            _occlusionData[b] = new float[_framesPerBatch * activeCameraIndices.Length];

            for (int cameraIndex = 0; cameraIndex < activeCameraIndices.Length; cameraIndex++)
            {
                for (int f = 0; f < framesInCurrentBatch; f++)
                {
                    int currentFrameIndexInBatch = b * _framesPerBatch + f;
                    int currentGlobalFrameIndex = motionProject.RegionOfInterest.BeginFrame +
                        currentFrameIndexInBatch;
                    // Data is laid out camera-major: each camera's frames fill one texture row, so
                    // the stride is the texture width even in a partial batch.
                    int outputIndex = cameraIndex * _framesPerBatch + f;

                    // Frames are taken from BeginFrame onward, so batch b, frame f reads frame
                    // BeginFrame + b * framesPerBatch + f.
                    var frame = motionProject.CalibrationFrames[currentGlobalFrameIndex];

                    if (frame.Points != null)
                    {
                        // Indexed by the project camera number, while the texture row is the
                        // position in the active list.
                        _measurements[b][outputIndex] = frame.Points[activeCameraIndices[cameraIndex]];
                    }
                }
            }

            // The textures are created and the data uploaded once per batch, after every
            // camera's data has been filled.
            _measurementTextures[b] = new Texture2D(
                device, _framesPerBatch, activeCameraIndices.Length,
                1, TextureUsage.None, SurfaceFormat.Vector2);

            _measurementTextures[b].SetData(_measurements[b]);

            // Left empty here; UpdateOcclusionMasks fills and uploads it below.
            _occlusionTextures[b] = new Texture2D(
                device, _framesPerBatch, activeCameraIndices.Length,
                1, TextureUsage.None, SurfaceFormat.Single);
        }
        #region Send global data
        UpdateOcclusionMasks();

        _pars.Markers2DTexture.SetValue(_measurementTextures[0]);
        _pars.OcclusionMaskTexture.SetValue(_occlusionTextures[0]);

        _pars.Epsilon.SetValue(float.Epsilon * 16);
        _pars.NegativeEpsilon.SetValue(-float.Epsilon);
        _pars.PositiveEpsilon.SetValue(+float.Epsilon);

        _pars.CamerasCount.SetValue(activeCameraIndices.Length);
        // The first active camera's resolution is sent for all cameras.
        _pars.ResolutionWidth.SetValue(
            motionProject.Cameras[activeCameraIndices[0]].ResolutionWidth);
        _pars.ResolutionHeight.SetValue(
            motionProject.Cameras[activeCameraIndices[0]].ResolutionHeight);

        // Four Vector4 texels per camera matrix and one row per reprojection; e.g. three cameras
        // make the texture 12 texels wide.
        _viewProjectionTexture = new Texture2D(device,
            activeCameraIndices.Length * 4, reprojectionsCount,
            1, TextureUsage.None, SurfaceFormat.Vector4);
        _viewProjectionData = new Vector4[
            _viewProjectionTexture.Width * _viewProjectionTexture.Height];
        _pars.ViewProjectionTexture.SetValue(_viewProjectionTexture);

        _inverseViewProjectionTexture = new Texture2D(device,
            _viewProjectionTexture.Width, _viewProjectionTexture.Height,
            1, TextureUsage.None, SurfaceFormat.Vector4);
        _inverseViewProjectionData = new Vector4[
            _inverseViewProjectionTexture.Width * _inverseViewProjectionTexture.Height];
        _pars.InverseViewProjectionTexture.SetValue(_inverseViewProjectionTexture);

        // One texel per camera and reprojection, the same flat layout FillProjectionArray uses for
        // positions and sync delays.
        _cameraPositionTexture = new Texture2D(device,
            activeCameraIndices.Length,
            reprojectionsCount,
            1, TextureUsage.None, SurfaceFormat.Vector4);
        _cameraPositionData =
            new Vector4[_cameraPositionTexture.Width * _cameraPositionTexture.Height];
        _pars.CameraPositionTexture.SetValue(_cameraPositionTexture);

        _syncDelayTexture = new Texture2D(device,
            activeCameraIndices.Length,
            reprojectionsCount,
            1, TextureUsage.None, SurfaceFormat.Single);
        _syncDelayData = new float[_syncDelayTexture.Width * _syncDelayTexture.Height];
        _pars.SyncDelayTexture.SetValue(_syncDelayTexture);
        #endregion

        // Reduction pass over the full frame count by reprojection count; only its first column is
        // read back.
        _reprojectionReductionBatch = new TiledRenderPass(
            device, @"markerReductionDraw", SurfaceFormat.Single,
            _framesCount, reprojectionsCount);
        // One reduced value per reprojection, reused on every batch.
        _reductionOutputArray = new float[reprojectionsCount];

        // Two to six cameras get a dedicated technique; any other count, such as one, falls back
        // to the general one.
        switch (activeCameraIndices.Length)
        {
            case 2:
                effect.CurrentTechnique = _pars.Technique2Cameras;
                break;
            case 3:
                effect.CurrentTechnique = _pars.Technique3Cameras;
                break;
            case 4:
                effect.CurrentTechnique = _pars.Technique4Cameras;
                break;
            case 5:
                effect.CurrentTechnique = _pars.Technique5Cameras;
                break;
            case 6:
                effect.CurrentTechnique = _pars.Technique6Cameras;
                break;
            default:
                effect.CurrentTechnique = _pars.TechniqueAnyCameras;
                break;
        }
    }

    /// <summary>
    /// Batch width is the smallest of 4096, the device's maximum texture width and the region's
    /// frame count; it is static because the constructor needs it in the base call.
    /// </summary>
    private static int MaxFramesInBatch(Project motionProject, GraphicsDevice device)
    {
        int maxTextureWidth = System.Math.Min(
            4096,
            device.GraphicsDeviceCapabilities.MaxTextureWidth);
        return System.Math.Min(
            motionProject.RegionOfInterest.FramesCount,
            maxTextureWidth);
    }

    /// <summary>
    /// The outer index of localCameras is the reprojection row and the inner one the position in
    /// the active camera list, so the outer length must not exceed reprojectionsCount.
    /// </summary>
    void FillProjectionArray(Camera[][] localCameras)
    {
        // Generate data

        for (int frame = 0; frame < localCameras.Length; frame++)
        {
            for (int cameraIndex = 0; cameraIndex < _cameraIndices.Length; cameraIndex++)
            {
                Camera cam = localCameras[frame][cameraIndex];
                // Row-major flattening: with three cameras, row 1 camera 2 gives index 5, its
                // matrix starting at texel 20, which is row 1, column 8 of the 12-wide texture.
                int batchIndex = frame * _cameraIndices.Length +
                    cameraIndex;
                Matrix modelViewProjection = cam.View * cam.Projection;

                CopyMatrixRows(modelViewProjection,
                    _viewProjectionData, batchIndex * 4);
                // Stored in the inverse texture at the same offset as the forward matrix.
                Matrix meshSpaceMatrix = Matrix.Invert(modelViewProjection);

                CopyMatrixRows(meshSpaceMatrix,
                    _inverseViewProjectionData, batchIndex * 4);

                // W is 0, and the sync delay is stored per camera at the same flat index.
                _cameraPositionData[batchIndex] =
                    new Vector4(cam.Position, 0);
                _syncDelayData[batchIndex] = cam.SyncDelay;
            }
        }

        // Upload data to textures
        _viewProjectionTexture.SetData(_viewProjectionData);
        // All four textures are uploaded whole, including rows beyond localCameras.Length, which
        // keep values from earlier calls.
        _inverseViewProjectionTexture.SetData(_inverseViewProjectionData);
        _cameraPositionTexture.SetData(_cameraPositionData);
        _syncDelayTexture.SetData(_syncDelayData);
    }

    /// <summary>
    /// Update occlusion masks of all of the batches
    /// </summary>
    public void UpdateOcclusionMasks()
    {
        // XNA does not allow SetData on a texture still bound to the device, so all textures are
        // unbound first.
        XnaBitmapConverter.UnbindAllTextures(device);
        for (int b = 0; b < _batchesCount; b++)
        {
            int framesLeft = _framesCount - b * _framesPerBatch;
            int framesInCurrentBatch = System.Math.Min(
                _framesPerBatch, framesLeft);
            for (int cameraIndex = 0; cameraIndex < _cameraIndices.Length; cameraIndex++)
            {
                for (int f = 0; f < framesInCurrentBatch; f++)
                {
                    int currentFrameIndexInBatch = b * _framesPerBatch + f;
                    int currentGlobalFrameIndex = _motionProject.RegionOfInterest.BeginFrame +
                        currentFrameIndexInBatch;
                    int outputIndex = cameraIndex * _framesPerBatch + f;

                    var frame = _motionProject.CalibrationFrames[currentGlobalFrameIndex];

                    // Active frames with points get 1 when the camera's flag is set and 0
                    // otherwise; inactive frames or frames without points always get 1.
                    if (frame.IsActive && frame.Points != null)
                    {
                        _occlusionData[b][outputIndex] =
                            frame.IsFlagSet(_cameraIndices[cameraIndex]) ?
                            1 : 0;
                    }
                    else
                    {
                        _occlusionData[b][outputIndex] = 1;
                    }
                }
            }

            // The whole padded row is uploaded; texels past the last frame keep their initial 0.
            _occlusionTextures[b].SetData(_occlusionData[b]);
        }
    }

    /// <summary>
    /// Compute all of the reprojections in parallel
    /// </summary>
    public void RenderBatches(Camera[][] localCameras, double[] output)
    {
        // Unbinding comes first because FillProjectionArray calls SetData on textures the effect
        // may still have bound.
        XnaBitmapConverter.UnbindAllTextures(device);
        FillProjectionArray(localCameras);
        // One output row per set of local cameras.
        int rowCount = localCameras.Length;

        for (int i = 0; i < _batchesCount; i++)
        {
            int framesLeft = _framesCount - i * _framesPerBatch;
            int framesInCurrentBatch = System.Math.Min(
                _framesPerBatch, framesLeft);
            // This local rectangle hides the inherited target field inside this method;
            // ComputeNextReduction reads the field, the render target.
            var target = new Microsoft.Xna.Framework.Rectangle(0, 0,
                framesInCurrentBatch, rowCount);

            // Blending is turned off and the target cleared so a batch does not mix with the
            // previous batch's pixels.
            device.RenderState.AlphaBlendEnable = false;
            Clear(Color.TransparentBlack);

            ProcessRegion(framesInCurrentBatch, _reprojectionsCount, target, target);

            // Results of every batch are added into output, so the caller must zero it before the
            // call to get a plain total.
            ComputeNextReduction(rowCount, output);
        }
    }

    private void ComputeNextReduction(int rowCount, double[] output)
    {
        _reprojectionReductionBatch.Render(target.GetTexture());
        // Unsetting the render target resolves it so its texture can be read back.
        device.SetRenderTarget(0, (RenderTarget2D) null);

        Rectangle reducedOutputRect =
            new Rectangle(0, 0, 1, rowCount);
        // Reads column 0 of the first rowCount rows, one value per reprojection.
        _reprojectionReductionBatch.GetTarget().GetTexture().GetData(
            0, reducedOutputRect, _reductionOutputArray, 0, rowCount);

        // output must not be longer than reprojectionsCount, the length of _reductionOutputArray.
        for (int i = 0; i < output.Length; i++)
        {
            output[i] += _reductionOutputArray[i];
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The base is disposed before the guard, so it runs on every call; this class's textures
        // are released only once and only when disposing is true.
        base.Dispose(disposing);

        if (_disposed)
            return;

        if (disposing)
        {
            for (int i = 0; i < _batchesCount; i++)
            {
                _measurementTextures[i].Dispose();
                _occlusionTextures[i].Dispose();
            }
            _viewProjectionTexture.Dispose();
            _inverseViewProjectionTexture.Dispose();
            _cameraPositionTexture.Dispose();
            _syncDelayTexture.Dispose();

            _reprojectionReductionBatch.Dispose();
        }
        _disposed = true;
    }
    bool _disposed = false;
    #endregion

    #region My Data
    /// <summary>
    /// Indices into the project's camera list, in texture row order.
    /// </summary>
    int[] _cameraIndices;
    Project _motionProject;
    int _reprojectionsCount;
    int _framesCount;

    int _batchesCount;

    int _framesPerBatch;
    Vector2[][] _measurements;
    Texture2D[] _measurementTextures;

    /// <summary>
    /// Kept for the life of the object so UpdateOcclusionMasks can rewrite and re-upload each
    /// batch.
    /// </summary>
    float[][] _occlusionData;
    Texture2D[] _occlusionTextures;

    Texture2D _viewProjectionTexture;
    Vector4[] _viewProjectionData;
    Texture2D _inverseViewProjectionTexture;
    Vector4[] _inverseViewProjectionData;
    Texture2D _cameraPositionTexture;
    Vector4[] _cameraPositionData;
    Texture2D _syncDelayTexture;
    float[] _syncDelayData;

    TiledRenderPass _reprojectionReductionBatch;

    float[] _reductionOutputArray;

    #endregion
}
