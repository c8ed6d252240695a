/*
 * Scores candidate poses on the GPU in batches of 64. Each pose is drawn into one tile of an 8 × 8
 * grid in a shared render target. A converter then combines that grid with the active camera's
 * depth and color images, and the per-tile results collect in a reduction target. ComputeCosts
 * reads that target back once and adds one normalized value per pose to the caller's costs.
 * SetRenderTargets and SetBackTargets copy camera images into owned render targets, and when none
 * are set, null is passed on.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PoseGridRenderer : EnergyFunctionBase
{
    private CharacterModel _game;

    private int _width;
    private int _height;

    /// <summary>
    /// Tiles per batch, NUM_VIEWS_X × NUM_VIEWS_Y, which is 64 with the values below.
    /// </summary>
    private int NUM_VIEWS_ALL;

    private RenderTarget2D _renderTarget;
    private DepthStencilBuffer _depthBuffer;
    private PostProcessTarget _depthToPositionsConverter;
    private Matrix _normalizer;

    /// <summary>
    /// Selects whose view, projection and copied images are used, so it must be a valid index into
    /// _game.Cameras and into any copied target arrays.
    /// </summary>
    public int ActiveCameraIndex = 0;

    private Texture2D[] _depthTextures;
    private RenderTarget2D[] _depthRenderTargets;
    private Texture2D[] _colorTextures;
    private RenderTarget2D[] _colorRenderTargets;

    private ScreenSpaceTileRenderer _shrinkedImageStandard;
    private TextureBlendEffect _colorTextureProvider;

    private int NUM_VIEWS_X = 8;
    private int NUM_VIEWS_Y = 8;

    private string _contentFolder = StringLookup.LoadString(-1634222658);

    public PoseGridRenderer(CharacterModel game, int width, int height)
    {
        _game = game;
        _width = width;
        _height = height;

        NUM_VIEWS_ALL = NUM_VIEWS_X * NUM_VIEWS_Y;

        int numLevels = 1;
        MultiSampleType multiSampleType = MultiSampleType.None;
        // Asks the adapter first for no multisampling, then for two samples. If both checks fail,
        // it falls back to none with one quality level.
        if (!game.GraphicsDevice.CreationParameters.Adapter.CheckDeviceMultiSampleType(DeviceType.Hardware, SurfaceFormat.Color, true, multiSampleType, out numLevels))
        {
            multiSampleType = MultiSampleType.TwoSamples;
            if (!game.GraphicsDevice.CreationParameters.Adapter.CheckDeviceMultiSampleType(DeviceType.Hardware, SurfaceFormat.Color, true, multiSampleType, out numLevels))
            {
                multiSampleType = MultiSampleType.None;
                numLevels = 1;
            }
        }


        // The tiled target is eight views wide and eight high: 64 × 48 views give 512 × 384.
        // Quality is numLevels − 1, which is 0 after the fallback.
        _renderTarget = new RenderTarget2D(game.GraphicsDevice, width * NUM_VIEWS_X, height * NUM_VIEWS_Y, 1, SurfaceFormat.Color, multiSampleType, numLevels - 1, RenderTargetUsage.PreserveContents);
        // The depth buffer matches the target's size and multisample settings so it can be used
        // with it.
        _depthBuffer = new DepthStencilBuffer(game.GraphicsDevice, _renderTarget.Width, _renderTarget.Height, DepthFormat.Depth16, _renderTarget.MultiSampleType, _renderTarget.MultiSampleQuality);

        _depthToPositionsConverter = new PostProcessTarget(game.GraphicsDevice, _contentFolder, SurfaceFormat.Single, width, height, NUM_VIEWS_X, NUM_VIEWS_Y);
        _normalizer = Matrix.CreateScale(1.0f / NUM_VIEWS_X, 1.0f / NUM_VIEWS_Y, 1.0f);

        _shrinkedImageStandard = new ScreenSpaceTileRenderer(game.GraphicsDevice, _contentFolder, 128, SurfaceFormat.Vector2, _depthToPositionsConverter.GetWidth(), _depthToPositionsConverter.GetHeight(), _depthToPositionsConverter.GetTileCount());
        _colorTextureProvider = new TextureBlendEffect(game.GraphicsDevice, _contentFolder, SurfaceFormat.Color, width, height);

        _colorTextureProvider.GetEffect().Parameters["Size"].SetValue(new Vector2(NUM_VIEWS_X, NUM_VIEWS_Y));
    }

    public override Texture2D[] GetRenderTargets()
    {
        return _depthTextures;
    }

    public override void SetRenderTargets(Texture2D[] textures)
    {
        _depthTextures = textures;
        // The images are copied when set, so later changes to the given textures don't reach the
        // renderer until this is called again.
        _depthRenderTargets = ConvertTexturesToRenderTargets(_depthTextures, _depthRenderTargets);
    }

    public override Texture2D[] GetBackTargets()
    {
        return _colorTextures;
    }

    public override void SetBackTargets(Texture2D[] textures)
    {
        _colorTextures = textures;
        _colorRenderTargets = ConvertTexturesToRenderTargets(_colorTextures, _colorRenderTargets);
    }

    public override void ComputeCollisions(AnimationFrame[] poses, double[] costs)
    {
        // Clearing first keeps results from an earlier call out of this call's sums.
        _shrinkedImageStandard.ClearTarget();

        RenderAllPoses(poses);
        ComputeCosts(costs);
    }

    public void RenderAllPoses(AnimationFrame[] poses)
    {
        // Ceiling division: 130 poses give 2 full batches plus one of 2, so 3 batches, the last
        // with fetches = min(64, 130 − 128) = 2.
        int numFetches = poses.Length / NUM_VIEWS_ALL;
        if (poses.Length % NUM_VIEWS_ALL > 0)
            numFetches++;

        for (int k = 0; k < numFetches; k++)
        {
            int startIdx = NUM_VIEWS_ALL * k;
            int fetches = Math.Min(NUM_VIEWS_ALL, poses.Length - startIdx);

            RenderTarget2D tmp = RenderingFor(poses, startIdx, fetches);
            // Each batch's output is drawn at its first pose index.
            _shrinkedImageStandard.DrawTile((TextureSurface)tmp, startIdx);
        }
    }

    public void ComputeCosts(double[] costs)
    {
        int numPositions = _depthToPositionsConverter.GetTileCount();
        // Each pose owns GetTileCount consecutive Vector2 texels in a single one-pixel-wide
        // column, starting at row i × count.
        Vector2[] values = new Vector2[costs.Length * numPositions];
        // Unbinds slot 0 so no render target is still set when the texture is read back.
        _game.GraphicsDevice.SetRenderTarget(0, null);

        Rectangle rect = new Rectangle(0, 0, 1, values.Length);
        _shrinkedImageStandard.GetTarget().GetTexture().GetData<Vector2>(0, rect, values, 0, values.Length);

        // Pixels per tile, computed in integers: 512 × 384 / 64 = 3072. Dividing a pose's summed X
        // and Y by this gives a per-pixel average: a sum of 1536 yields 0.5.
        float pixelsPerView = _renderTarget.Width * _renderTarget.Height / (NUM_VIEWS_Y * NUM_VIEWS_X);
        for (int i = 0; i < costs.Length; i++)
        {
            double cost = 0;
            for (int j = 0; j < _depthToPositionsConverter.GetTileCount(); j++)
            {
                Vector2 value = values[i * _depthToPositionsConverter.GetTileCount() + j];
                cost += value.X;
                cost += value.Y;
            }

            cost /= pixelsPerView;
            costs[i] += cost;
        }

        _shrinkedImageStandard.ClearTarget();
        Discard(costs);
    }

    private RenderTarget2D RenderingFor(AnimationFrame[] poses, int startIdx, int fetches)
    {
        //set Renderstates
        GraphicsDevice device = _game.GraphicsDevice;

        // Binds the tiled target and its depth buffer, then clears to transparent black so unused
        // tiles of a short batch stay empty.
        device.SetRenderTarget(0, _renderTarget);
        device.DepthStencilBuffer = _depthBuffer;
        device.RenderState.DepthBufferEnable = true;
        device.RenderState.AlphaBlendEnable = false;
        device.RenderState.MultiSampleAntiAlias = true;
        device.Clear(Color.TransparentBlack);

        //get viewport
        Viewport viewport = device.Viewport;
        // The viewport, read after the target is bound, is cut down to one tile: 512 × 384 gives
        // 64 × 48.
        viewport.Width /= NUM_VIEWS_X;
        viewport.Height /= NUM_VIEWS_Y;

        //Render Depth
        for (int i = 0; i < NUM_VIEWS_Y; i++)
        {
            for (int j = 0; j < NUM_VIEWS_X; j++)
            {
                // Tiles fill row by row: the tile at row 1, column 2 holds pose startIdx + 10 and
                // starts at pixel (128, 48).
                int idx = startIdx + i * NUM_VIEWS_X + j;

                viewport.X = j * viewport.Width;
                viewport.Y = i * viewport.Height;

                device.Viewport = viewport;

                // Tiles past the fetches count get their viewport set but nothing drawn.
                if (idx < startIdx + fetches)
                    RenderDepth(poses[idx]);
            }
        }

        //mapping depthImageToPositions
        Texture2D depthTextures = null;
        Texture2D colorTextures = null;
        if (GetRenderTargets() != null)
            depthTextures = _depthRenderTargets[ActiveCameraIndex].GetTexture();

        if (GetBackTargets() != null)
            colorTextures = _colorRenderTargets[ActiveCameraIndex].GetTexture();

        //reset Rendering
        device.RenderState.MultiSampleAntiAlias = false;
        device.RenderState.DepthBufferEnable = false;
        device.DepthStencilBuffer = null;

        return _depthToPositionsConverter.Combine((TextureSurface)_renderTarget, (TextureSurface)depthTextures, (TextureSurface)colorTextures, fetches);
    }

    private void RenderDepth(AnimationFrame pose)
    {
        // Appearance and cameras are replaced only when the frame carries them. Both live on
        // shared game objects, so otherwise the ones applied for an earlier frame stay in effect.
        if (pose.appearance != null)
            _game.Character3DVisualizer.Skin.SetAppearance(pose.appearance);

        if (pose.cameras != null)
            _game.Cameras = pose.cameras;

        Matrix view = _game.Cameras[ActiveCameraIndex].View;
        Matrix projection = _game.Cameras[ActiveCameraIndex].Projection;

        // Weights other than 1 scale the transforms; with weight 1 the identity transform is set.
        if (pose.weight != 1.0f)
        {
            _game.Character3DVisualizer.SetTransform(Matrix.CreateScale(pose.weight));
            _game.Character3DVisualizer.Skin.SetTransform(Matrix.CreateScale(pose.weight));
        }
        else
        {
            _game.Character3DVisualizer.SetTransform(Matrix.Identity);
            _game.Character3DVisualizer.Skin.SetTransform(Matrix.Identity);
        }

        // Hands the frame's matrix cache to the skin along with the active camera's view and
        // projection.
        _game.Character3DVisualizer.Skin.UpdateBoneTransforms(view, projection, pose.matrixCache);
    }

    /// <summary>
    /// This method resizes the given "rendertargets" to "width" times "height" sized "rendertargets".
    /// In addition it clears every "rendertarget" to color.orange before drawing the texture into it.
    /// 
    /// If the given "texture2Ds" is null the method returns null.
    /// </summary>
    /// <param name="texture2Ds"></param>
    /// <param name="renderTargets"></param>
    /// <returns></returns>
    private RenderTarget2D[] ConvertTexturesToRenderTargets(Texture2D[] texture2Ds, RenderTarget2D[] renderTargets)
    {
        if (texture2Ds == null) 
            return null;

        // An array whose length matches is reused as it is. A new one, sized _width × _height, is
        // built only when none exists or the count has changed.
        if (renderTargets == null || renderTargets.Length != texture2Ds.Length)
        {
            renderTargets = new RenderTarget2D[texture2Ds.Length];
            for (int i = 0; i < renderTargets.Length; i++)
                renderTargets[i] = new RenderTarget2D(_game.GraphicsDevice, _width, _height, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        }

        // Depth is off and the current depth buffer is set aside during the copy. The buffer is
        // restored afterwards, but both depth flags are left enabled whatever they were before.
        _game.GraphicsDevice.RenderState.DepthBufferEnable = false;
        _game.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
        var tmp = _game.GraphicsDevice.DepthStencilBuffer;
        _game.GraphicsDevice.DepthStencilBuffer = null;

        Rectangle rect = new Rectangle(0, 0, _width, _height);
        for (int i = 0; i < renderTargets.Length; i++)
        {
            _game.GraphicsDevice.SetRenderTarget(0, renderTargets[i]);
            _game.GraphicsDevice.Clear(ClearOptions.Target, Color.Orange, 1.0f, 0);

            _game.SpriteBatch.Begin(SpriteBlendMode.None);
            _game.SpriteBatch.Draw(texture2Ds[i], rect, Color.White);
            _game.SpriteBatch.End();
        }

        _game.GraphicsDevice.SetRenderTarget(0, null);
        _game.GraphicsDevice.RenderState.DepthBufferEnable = true;
        _game.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        _game.GraphicsDevice.DepthStencilBuffer = tmp;

        return renderTargets;
    }

    public override Texture2D GetOutputTexture()
    {
        AnimationFrame[] tmp = new AnimationFrame[1];
        tmp[0] = new AnimationFrame();
        // A single frame built from the character's current pose in absolute form is rendered into
        // tile 0. The converter's result is not used here.
        tmp[0].matrixCache = _game.Character3D.ToAbsolutePose(_game.Character3D.CurrentPose);
        RenderingFor(tmp, 0, 1);

        _game.GraphicsDevice.SetRenderTarget(0, null);
        Rectangle oldBin0 = new Rectangle(0, 0, _colorTextureProvider.GetWidth(), _colorTextureProvider.GetHeight());
        // Source and destination are the same rectangle, the full size of the blend effect.
        Rectangle oldBin = oldBin0;

        Texture2D depthTextures = null;
        if (GetRenderTargets() != null)
            depthTextures = _depthRenderTargets[ActiveCameraIndex].GetTexture();

        Texture2D colorTextures = null;
        if (GetBackTargets() != null)
            colorTextures = _colorRenderTargets[ActiveCameraIndex].GetTexture();

        Texture2D t2d = _renderTarget.GetTexture();
        // Without copied depth images, the tiled render is passed for both camera inputs, even if
        // color images were set.
        if (depthTextures == null)
        {
            depthTextures = t2d;
            colorTextures = t2d;                
        }

        Texture2D texture2D = _colorTextureProvider.BlendRegion(t2d, depthTextures, colorTextures, oldBin, oldBin0);

        _game.GraphicsDevice.SetRenderTarget(0, null);

        return texture2D;
    }
}
