/*
 * Renders batches of character poses from two cameras into separate colour channels of a tiled
 * render target, sums each tile, and stacks every pass's sums into one tile-sum renderer that the
 * projector weighs against the current poses. PrepareCharacters picks one of two paths for the
 * whole batch. When AllPosesEmpty holds it draws everything in one camera pass; otherwise it draws
 * pose by pose, applying each frame's own camera and appearance first. Both paths restore all
 * colour writes, turn depth testing off and return the primary tile sum. OnPrepare builds a lookup
 * texture that maps each tile-sum row to the pose held in each RGBA component.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;

public sealed class DepthPackingPass : ProjectorBase
{
    /// <summary>
    /// Poses one pass holds: Columns*Rows tiles times two channel slots. For example, 4 columns and
    /// 2 rows give 8 tiles and 16 poses.
    /// </summary>
    private readonly int m_posesPerPass;
    private readonly int m_passCount;
    private readonly ScreenSpaceTileRenderer m_tileRenderer;
    /// <summary>
    /// Indexed [camera, slot]: camera 0 writes red then green, camera 1 writes blue then alpha.
    /// </summary>
    private readonly ColorWriteChannels[,] m_channels;

    /// <summary>
    /// Each of the two cameras draws into two colour channels, so one pass holds four poses per
    /// tile: camera 0 in red and green, camera 1 in blue and alpha. Every pass sums into its own
    /// Columns*Rows rows of the tile renderer.
    /// </summary>
    public DepthPackingPass(CharacterModel model, int renderSize, bool useAlternateTechniques, int poseCount, string[] names)
        : base(model, renderSize, useAlternateTechniques, poseCount, names)
    {
        m_channels = new ColorWriteChannels[,] { { ColorWriteChannels.Red, ColorWriteChannels.Green }, { ColorWriteChannels.Blue, ColorWriteChannels.Alpha } };
        m_posesPerPass = Columns * Rows * m_channels.GetLength(1);
        // For example, 40 poses at 16 per pass gives ceil(2.5) = 3 passes, the last one partial.
        m_passCount = (int)Math.Ceiling((double)poseCount / m_posesPerPass);
        // Sized for every tile of every pass, so each pass writes its sums at its own offset
        // without overwriting earlier passes.
        m_tileRenderer = new ScreenSpaceTileRenderer(model.GraphicsDevice, "TileSum", m_passCount * Columns * Rows, SurfaceFormat.Vector4, TileSumPass.GetWidth(), TileSumPass.GetHeight(), 1);
    }

    /// <summary>
    /// Index 1 gets a two-component half format; index 2 depends on whether the scene is depth
    /// video; any other index throws.
    /// </summary>
    protected override SurfaceFormat GetFormat(int index)
    {
        if (index == 1)
        {
            return SurfaceFormat.HalfVector2;
        }
        if (index == 2)
        {
            return scene.IsDepthVideo ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color;
        }
        throw new ArgumentOutOfRangeException();
    }

    /// <summary>
    /// Only the listed pose counts are accepted. With GetTileRows, the grid has half as many tiles
    /// as poses for counts above 1, because two channel slots share a tile (for example, 64 poses
    /// use 8x4 = 32 tiles). A count of 1 uses a single tile.
    /// </summary>
    protected override int GetTileColumns(int poseCount)
    {
        switch (poseCount)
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
                throw new ArgumentOutOfRangeException("poseCount");
        }
    }

    /// <summary>
    /// Pairs with GetTileColumns: 16 gives 4x2, 32 gives 4x4 and 512 gives 16x16; any other count
    /// throws.
    /// </summary>
    protected override int GetTileRows(int poseCount)
    {
        switch (poseCount)
        {
            case 1:
                return 1;
            case 8:
                return 2;
            case 16:
                return 2;
            case 32:
                return 4;
            case 64:
                return 4;
            case 128:
                return 8;
            case 256:
                return 8;
            case 512:
                return 16;
            default:
                throw new ArgumentOutOfRangeException("poseCount");
        }
    }

    protected override void PrepareCharacters(AnimationFrame[] frames, ContactMapRenderer contactRenderer)
    {
        // Decided once for all passes, so every pass in a call takes the same drawing path.
        bool allEmpty = AllPosesEmpty(frames);
        if (allEmpty)
        {
            RenderCharacters(frames);
        }
        else
        {
            RenderCharactersQueued(frames);
        }
        // Recomputed from frames.Length rather than taken from m_passCount. For example, 20 frames
        // at 16 per pass gives 2 passes, and the second has Min(16, 20 - 16) = 4 poses.
        int passCount = (int)Math.Ceiling((double)((float)frames.Length / (float)m_posesPerPass));
        for (int pass = 0; pass < passCount; pass++)
        {
            int firstPose = m_posesPerPass * pass;
            int poseCount = Math.Min(m_posesPerPass, frames.Length - firstPose);
            RenderTarget2D target;
            if (allEmpty)
            {
                target = RenderBatched(frames, firstPose, poseCount);
            }
            else
            {
                target = RenderSeparately(frames, firstPose, poseCount);
            }
            int tileOffset = Columns * Rows * pass;
            // Reset happens only before the first pass, so later passes add their tiles at their
            // own row offsets instead of clearing earlier ones.
            if (pass == 0)
            {
                m_tileRenderer.Reset();
            }
            m_tileRenderer.DrawTile((TextureSurface)target, tileOffset);
        }
        // The contact renderer is optional; when present it gets the pose batch before the
        // projector runs and copies the projector target afterwards.
        if (contactRenderer != null)
        {
            contactRenderer.RenderPoses(frames.Length, GetPoseBatch());
        }
        Texture2D poses = renderer.batchSkinning.AbsPoseBatch.GetTarget().GetTexture();
        Texture2D packed = m_tileRenderer.GetTarget().GetTexture();
        // Weights the current absolute poses against the packed tile sums of all passes.
        projector.RenderWeights(poses, packed);
        if (contactRenderer != null)
        {
            contactRenderer.CopyResult(GetProjectorTarget());
        }
    }

    /// <summary>
    /// Draws the pass in one camera pass, switching camera parameters and textures between cameras
    /// rather than beginning a new pass.
    /// </summary>
    private RenderTarget2D RenderBatched(AnimationFrame[] frames, int firstPose, int poseCount)
    {
        SetupRenderTarget();
        // The full clear also clears depth for the first slot of camera 0, which is why that
        // combination skips the depth clear below.
        scene.GraphicsDevice.Clear(ClearColor);
        BindTextures(0);
        renderer.BeginCameraPass(CameraViews[0].View, CameraViews[0].Projection, CameraViews[0].Position, CameraViews[0].Direction, 0, CameraViews.Count);
        for (int cameraIndex = 0; cameraIndex < CameraViews.Count; cameraIndex++)
        {
            if (cameraIndex > 0)
            {
                BindTextures(cameraIndex);
                renderer.ApplyCameraParameters(CameraViews[cameraIndex].View, CameraViews[cameraIndex].Projection, CameraViews[cameraIndex].Position, CameraViews[cameraIndex].Direction, cameraIndex, CameraViews.Count);
            }
            for (int channel = 0; channel < m_channels.GetLength(1); channel++)
            {
                // Slot c holds the pass's poses starting at c*tiles. For example, with 8 tiles and
                // 12 poses, slot 0 draws 8 and slot 1 draws 4; a count of zero or less skips the
                // slot.
                int count = Math.Min(Rows * Columns, poseCount - channel * Rows * Columns);
                if (count > 0)
                {
                    scene.GraphicsDevice.RenderState.ColorWriteChannels = m_channels[cameraIndex, channel];
                    // Depth is cleared between slots and cameras so poses written to one channel
                    // don't occlude poses in another channel of the same tiles.
                    if (channel > 0 || cameraIndex > 0)
                    {
                        scene.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1f, 0);
                    }
                    int first = firstPose + channel * Rows * Columns;
                    renderer.DrawInstances(first, count);
                }
            }
        }
        renderer.EndPass();
        // Write mask and depth state are restored before the tile sum reads the output target.
        scene.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
        scene.GraphicsDevice.DepthStencilBuffer = null;
        // Capped at one slot's worth of tiles, because both channels of a tile are summed
        // together.
        int tileCount = Math.Min(poseCount, Rows * Columns);
        return TileSumPass.RenderPrimaryPass((TextureSurface)OutputTarget, tileCount);
    }

    /// <summary>
    /// Pose-by-pose path. When a frame carries its own cameras, they are copied into the shared
    /// camera list. When it carries an appearance, that is applied and a shadow pass runs. The pose
    /// is then drawn alone in its own camera pass.
    /// </summary>
    private RenderTarget2D RenderSeparately(AnimationFrame[] frames, int firstPose, int poseCount)
    {
        SetupRenderTarget();
        // Only colour is cleared here; depth is cleared per channel slot inside the loop.
        scene.GraphicsDevice.Clear(ClearOptions.Target, ClearColor, 1f, 0);
        for (int cameraIndex = 0; cameraIndex < CameraViews.Count; cameraIndex++)
        {
            BindTextures(cameraIndex);
            for (int channel = 0; channel < m_channels.GetLength(1); channel++)
            {
                scene.GraphicsDevice.RenderState.ColorWriteChannels = m_channels[cameraIndex, channel];
                scene.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1f, 0);
                int cameraFirst = firstPose;
                int channelFirst = cameraFirst + channel * Rows * Columns;
                for (int row = 0; row < Rows; row++)
                {
                    int rowFirst = channelFirst + row * Columns;
                    for (int column = 0; column < Columns; column++)
                    {
                        int index = rowFirst + column;
                        // Slots past the pass's last pose are skipped, so on a partial pass those
                        // tiles keep the clear colour.
                        if (index < firstPose + poseCount)
                        {
                            if (frames[index].cameras != null)
                            {
                                frames[index].cameras[cameraIndex].CopyTo(CameraViews[cameraIndex]);
                            }
                            if (frames[index].appearance != null)
                            {
                                renderer.ApplyAppearance(frames[index].appearance);
                                renderer.RenderShadowPass();
                            }
                            Camera camera = CameraViews[cameraIndex];
                            // Target and write mask are set again for each pose, after any shadow
                            // pass for that pose has run.
                            SetupRenderTarget();
                            scene.GraphicsDevice.RenderState.ColorWriteChannels = m_channels[cameraIndex, channel];
                            renderer.BeginCameraPass(camera.View, camera.Projection, camera.Position, camera.Direction, cameraIndex, CameraViews.Count);
                            renderer.DrawInstances(index, 1);
                            renderer.EndPass();
                        }
                    }
                }
            }
        }
        scene.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
        scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
        scene.GraphicsDevice.DepthStencilBuffer = null;
        int tileCount = Math.Min(poseCount, Rows * Columns);
        return TileSumPass.RenderPrimaryPass((TextureSurface)OutputTarget, tileCount);
    }

    /// <summary>
    /// Camera 0 uses Offsets[0]; any other camera uses Offsets[2].
    /// </summary>
    protected override Vector4 GetLightPosition()
    {
        if (scene.CurrentCameraIndex == 0)
        {
            return Offsets[0];
        }
        return Offsets[2];
    }

    protected override Texture2D RenderCameraBatch(int index, AnimationFrame[] frames, int firstPose, int poseCount)
    {
        UpdateEffects();
        renderer.ApplyPoses(frames);
        bool allEmpty = AllPosesEmpty(frames);
        if (allEmpty)
        {
            RenderCharacters(frames);
            // The tile sum returned here is not used; this method returns the raw channel-packed
            // output target instead.
            RenderBatched(frames, firstPose, poseCount);
        }
        else
        {
            RenderCharactersQueued(frames);
            RenderSeparately(frames, firstPose, poseCount);
        }
        // Unbinds the target so the texture of OutputTarget can be read back.
        scene.GraphicsDevice.SetRenderTarget(0, null);
        Texture2D result = OutputTarget.GetTexture();
        return result;
    }

    protected override float MeasureSampleUv(Vector2 sample, int channel)
    {
        return sample.X;
    }

    /// <summary>
    /// Channel 0 reads X and channel 1 reads Z; any other channel throws.
    /// </summary>
    protected override float MeasureSample(Vector4 sample, int channel)
    {
        if (channel == 0)
        {
            return sample.X;
        }
        if (channel == 1)
        {
            return sample.Z;
        }
        throw new ArgumentOutOfRangeException();
    }

    /// <summary>
    /// Each column of indices is camera*2 + slot, so it matches one RGBA component; each row is one
    /// tile of one pass; the value is the pose drawn there. For example, with 8 tiles and 16 poses
    /// per pass, pass 1, camera 1, slot 1, tile 3 gives row 8 + 3 = 11, pose 16 + 8 + 3 = 27, and
    /// column 3 (W).
    /// </summary>
    public override void OnPrepare()
    {
        int height = m_tileRenderer.GetTarget().Height;
        int[,] indices = new int[m_channels.GetLength(0) * m_channels.GetLength(1), height];
        for (int pass = 0; pass < m_passCount; pass++)
        {
            for (int cameraIndex = 0; cameraIndex < scene.Cameras.Count; cameraIndex++)
            {
                for (int channel = 0; channel < m_channels.GetLength(1); channel++)
                {
                    for (int tile = 0; tile < Rows * Columns; tile++)
                    {
                        int row = Rows * Columns * pass + tile;
                        int pose = m_posesPerPass * pass + Rows * Columns * channel + tile;
                        indices[cameraIndex * m_channels.GetLength(1) + channel, row] = pose;
                    }
                }
            }
        }
        // The four columns are packed into one Vector4 per row and uploaded as a texture 1 texel
        // wide and as tall as the tile-sum target.
        Vector4[] lookup = new Vector4[m_tileRenderer.GetTarget().Height];
        for (int i = 0; i < lookup.Length; i++)
        {
            lookup[i].X = indices[0, i];
            lookup[i].Y = indices[1, i];
            lookup[i].Z = indices[2, i];
            lookup[i].W = indices[3, i];
        }
        Texture2D lookupTexture = new Texture2D(scene.GraphicsDevice, 1, lookup.Length, 1, TextureUsage.None, SurfaceFormat.Vector4);
        lookupTexture.SetData<Vector4>(lookup);
        Texture2D poses = renderer.batchSkinning.AbsPoseBatch.GetTarget().GetTexture();
        Texture2D result = projector.RenderWithTechnique(poses, lookupTexture);
        // The projector result is read back as PoseCount floats.
        float[] values = new float[PoseCount];
        result.GetData<float>(values);
    }
}
