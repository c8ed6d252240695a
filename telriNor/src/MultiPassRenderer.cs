/*
 * Renders animation frames in batches laid out as a tile grid, one frame per tile, with each
 * camera view writing into its own colour channel through a ColorWriteChannels mask. Each batch is
 * then reduced by TileSumPass, and the sums are placed in a ScreenSpaceTileRenderer.
 * PrepareCharacters picks one of two draw paths from AllPosesEmpty: one draws all of a batch's
 * instances per camera inside a single pass, the other draws frame by frame after copying that
 * frame's cameras and appearance. The sums and the pose batch texture then go to
 * projector.RenderWeights.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using telriNor.Optics;

public sealed class MultiPassRenderer : ProjectorBase
{
    private readonly int m_batchCount;
    private readonly int m_batchSize;
    private readonly ScreenSpaceTileRenderer m_results;
    private readonly ColorWriteChannels[] m_channelMasks;

    /// <summary>
    /// One tile per frame and one colour channel per camera; every batch sums into its own
    /// Columns*Rows rows of the result renderer.
    /// </summary>
    public MultiPassRenderer(CharacterModel model, int renderSize, bool useAlternateTechniques, int poseCount, string[] names)
        : base(model, renderSize, useAlternateTechniques, poseCount, names)
    {
        // Both draw paths index this by camera number, so at most four camera views can be drawn:
        // camera 0 writes red, 1 green, 2 blue and 3 alpha.
        m_channelMasks = new ColorWriteChannels[] { ColorWriteChannels.Red, ColorWriteChannels.Green, ColorWriteChannels.Blue, ColorWriteChannels.Alpha };
        m_batchSize = Columns * Rows;
        // For example, with Columns*Rows = 32 and poseCount = 70, Ceiling(70/32) gives 3 batches,
        // and the result renderer is sized for 96 tiles.
        m_batchCount = (int)Math.Ceiling((double)poseCount / m_batchSize);
        m_results = new ScreenSpaceTileRenderer(model.GraphicsDevice, "TileSum", m_batchCount * m_batchSize, SurfaceFormat.Vector4, TileSumPass.GetWidth(), TileSumPass.GetHeight(), 1);
    }

    /// <summary>
    /// Sizes 1 and 2 use a two-channel half format; any other size uses HalfVector4 for depth video
    /// and Color otherwise.
    /// </summary>
    protected override SurfaceFormat GetFormat(int size)
    {
        switch(size)
        {
            case 1:
                return SurfaceFormat.HalfVector2;
            case 2:
                return SurfaceFormat.HalfVector2;
        }

        if (scene.IsDepthVideo)
            return SurfaceFormat.HalfVector4;
        else
            return SurfaceFormat.Color;
    }

    /// <summary>
    /// Paired with GetTileRows, every listed size gives Columns*Rows equal to the size itself (8 →
    /// 4×2, 128 → 16×8, 512 → 32×16); any other size throws NotSupportedException.
    /// </summary>
    protected override int GetTileColumns(int size)
    {
        switch (size)
        {
            case 1:
                return 1;
            case 8:
                return 4;
            case 16:
                return 4;
            case 32:
                return 8;
            case 64:
                return 8;
            case 128:
                return 16;
            case 256:
                return 16;
            case 512:
                return 32;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Must stay in step with GetTileColumns so that the grid holds exactly size tiles.
    /// </summary>
    protected override int GetTileRows(int size)
    {
        switch (size)
        {
            case 1:
                return 1;
            case 8:
                return 2;
            case 16:
                return 4;
            case 32:
                return 4;
            case 64:
                return 8;
            case 128:
                return 8;
            case 256:
                return 16;
            case 512:
                return 16;
            default:
                throw new NotSupportedException();
        }
    }

    protected override void PrepareCharacters(AnimationFrame[] frames, ContactMapRenderer contactMap)
    {
        // The same flag selects both how characters are prepared and which draw path every batch
        // takes.
        bool allPosesEmpty = AllPosesEmpty(frames);
        if (allPosesEmpty)
            RenderCharacters(frames);
        else
            RenderCharactersQueued(frames);

        // The batch count comes from frames.Length, not the constructor's poseCount; 70 frames
        // with 32 tiles per batch give 3 batches of 32, 32 and 6 frames.
        int combinationsCount = (int)Math.Ceiling((float)frames.Length / m_batchSize);
        for (int batchI = 0; batchI < combinationsCount; batchI++)
        {
            int start = m_batchSize * batchI;
            int size = Math.Min(m_batchSize, frames.Length - start);
            
            RenderTarget2D rt;
            if(allPosesEmpty)
                rt = _drawDepthTriplet(frames, start, size);
            else
                rt = _drawColorDualShot(frames, start, size);

            // The results are cleared only before the first batch, so the tiles of later batches
            // join the earlier ones in the same target.
            if (batchI == 0)
                m_results.Reset();

            // start is the batch's first frame index, so each batch lands at its own offset in the
            // results.
            m_results.DrawTile((TextureSurface)rt, start);
        }
        
        // The contact map renders its poses before the weights pass and copies the projector
        // target only after it.
        if (contactMap != null)
            contactMap.RenderPoses(frames.Length, GetPoseBatch());

        Texture2D effectTexture = renderer.batchSkinning.AbsPoseBatch.GetTarget().GetTexture();
        Texture2D antialiasedResultTexture = m_results.GetTarget().GetTexture();
        projector.RenderWeights(effectTexture, antialiasedResultTexture);

        if (contactMap != null)
            contactMap.CopyResult(GetProjectorTarget());
    }

    /// <summary>
    /// Clears the target once, opens a single camera pass for camera 0, and switches parameters for
    /// each later camera inside that pass, drawing the batch's instances in one call per camera.
    /// Only the depth buffer is cleared between cameras, while the channel mask keeps the colour
    /// written by earlier cameras.
    /// </summary>
    private RenderTarget2D _drawDepthTriplet(AnimationFrame[] frames, int start, int size)
    {
        SetupRenderTarget();
        scene.GraphicsDevice.Clear(ClearColor);

        BindTextures(0);
        renderer.BeginCameraPass(CameraViews[0].View, CameraViews[0].Projection, CameraViews[0].Position, CameraViews[0].Direction, 0, CameraViews.Count);
        for (int depIndex = 0; depIndex < CameraViews.Count; depIndex++)
        {
            if (depIndex > 0)
            {
                BindTextures(depIndex);
                renderer.ApplyCameraParameters(CameraViews[depIndex].View, CameraViews[depIndex].Projection, CameraViews[depIndex].Position, CameraViews[depIndex].Direction, depIndex, CameraViews.Count);
            }

            // Coming from PrepareCharacters, size is already at most Columns*Rows; a zero-size
            // batch skips drawing but still runs the tile sum.
            int max = Math.Min(Rows * Columns, size);
            if (max > 0)
            {
                scene.GraphicsDevice.RenderState.ColorWriteChannels = m_channelMasks[depIndex];
                if (depIndex > 0)
                    scene.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1, 0);

                renderer.DrawInstances(start, max);
            }
        }
        renderer.EndPass();

        // All channels are enabled again and depth is switched off with no depth buffer before
        // TileSumPass reads OutputTarget.
        scene.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
        scene.GraphicsDevice.DepthStencilBuffer = null;

        int draws = Math.Min(size, Rows * Columns);
        return TileSumPass.RenderPrimaryPass((TextureSurface)OutputTarget, draws);
    }

    /// <summary>
    /// For each camera, walks the tile grid row by row; the frame index is start + row*Columns +
    /// column, and positions past start + size are skipped, so a final batch of 6 fills only the
    /// first 6 tiles. Every frame gets its own pass drawing one instance.
    /// </summary>
    private RenderTarget2D _drawColorDualShot(AnimationFrame[] frames, int start, int size)
    {
        SetupRenderTarget();
        scene.GraphicsDevice.Clear(ClearOptions.Target, ClearColor, 1, 0);
        
        for (int depIndex = 0; depIndex < CameraViews.Count; depIndex++)
        {
            BindTextures(depIndex);

            scene.GraphicsDevice.RenderState.ColorWriteChannels = m_channelMasks[depIndex];
            scene.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1, 0);

            for (int row = 0; row < Rows; row++)
            {
                int start_item = start + (row * Columns);
                for (int column = 0; column < Columns; column++)
                {
                    int frameI = start_item + column;
                    if (frameI < start + size)
                    {
                        if (frames[frameI].cameras != null)
                        {
                            // A frame's cameras array is read at the camera index, so when present
                            // it needs at least CameraViews.Count entries; the copy overwrites the
                            // shared CameraViews entry, which later frames without cameras then
                            // reuse.
                            frames[frameI].cameras[depIndex].CopyTo(CameraViews[depIndex]);
                        }

                        if (frames[frameI].appearance != null)
                        {
                            renderer.ApplyAppearance(frames[frameI].appearance);
                            renderer.RenderShadowPass();
                        }

                        Camera camera = CameraViews[depIndex];
                        // Target and mask are set again after the optional shadow pass, before
                        // this frame's camera pass begins.
                        SetupRenderTarget();
                        scene.GraphicsDevice.RenderState.ColorWriteChannels = m_channelMasks[depIndex];
                        renderer.BeginCameraPass(camera.View, camera.Projection, camera.Position, camera.Direction, depIndex, CameraViews.Count);
                        renderer.DrawInstances(frameI, 1);
                        renderer.EndPass();
                    }
                }
            }
        }

        scene.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
        scene.GraphicsDevice.DepthStencilBuffer = null;

        int draws = Math.Min(size, Rows * Columns);
        return TileSumPass.RenderPrimaryPass((TextureSurface)OutputTarget, draws);
    }

    /// <summary>
    /// The light position follows the scene's current camera index into Offsets.
    /// </summary>
    protected override Vector4 GetLightPosition()
    {
        return Offsets[scene.CurrentCameraIndex];
    }

    /// <summary>
    /// Applies effects and poses itself, then draws one batch the same way PrepareCharacters does,
    /// but drops the tile-sum result and returns the raw OutputTarget texture after unbinding
    /// render target 0.
    /// </summary>
    protected override Texture2D RenderCameraBatch(int index, AnimationFrame[] frames, int start, int size)
    {
        UpdateEffects();
        renderer.ApplyPoses(frames);

        bool allPosesEmpty = AllPosesEmpty(frames);
        if (allPosesEmpty)
        {
            RenderCharacters(frames);
            _drawDepthTriplet(frames, start, size);
        }
        else
        {
            RenderCharactersQueued(frames);
            _drawColorDualShot(frames, start, size);
        }

        scene.GraphicsDevice.SetRenderTarget(0, null);
        return OutputTarget.GetTexture();
    }

    /// <summary>
    /// Component 0 reads X and 1 reads Y; anything else throws ArgumentOutOfRangeException.
    /// </summary>
    protected override float MeasureSampleUv(Vector2 value, int component)
    {
        switch (component)
        {
            case 0:
                return value.X;
            case 1:
                return value.Y;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Components 0 to 3 map to X, Y, Z and W; any other component throws.
    /// </summary>
    protected override float MeasureSample(Vector4 value, int component)
    {
        switch (component)
        {
            case 0:
                return value.X;
            case 1:
                return value.Y;
            case 2:
                return value.Z;
            case 3:
                return value.W;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
