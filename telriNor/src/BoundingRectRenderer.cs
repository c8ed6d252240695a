/*
 * Each frame while Enabled is set, draws two outlined screen rectangles around a character: a red
 * one from the pose bounds and a blue one from the spine bounds. The pose bounds come from
 * rendering the current pose through a pose encoder and an atlas renderer. Both rectangles share
 * one ViewportOverlay, whose rectangle and tint change between the two draws. Initialize must run
 * before Draw, because it creates the overlay and renderers that Draw uses.
 */
using telriNor.CharacterAnimation;
using telriNor.Optics;
using Camera = telriNor.Optics.Camera;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

/// <summary>
/// Draws the screen bounding rectangles of a character.
/// </summary>
public sealed class BoundingRectRenderer : SceneComponent
{
    private Character3D _character;
    private ViewportOverlay _overlay;
    private PoseTextureEncoder _poseEncoder;
    private PoseAtlasRenderer _atlasRenderer;
    private Matrix[] _boneTransforms;
    private AnimationFrame[] _frames;
    private List<Camera> _cameras;
    private Rectangle _poseRectangle;
    private Rectangle _spineRectangle;

    public bool Enabled;

    public BoundingRectRenderer(Character3D character)
    {
        _character = character;
        // One-element frame and camera buffers are reused on every draw; the null camera slot is
        // filled with the scene's default camera in RenderPoseBounds.
        _frames = new AnimationFrame[1];
        _frames[0] = new AnimationFrame();
        _cameras = new List<Camera>();
        _cameras.Add(null);
    }

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        _overlay = new ViewportOverlay();
        _overlay.Initialize(scene);
        _overlay.Tint = Color.Red;
        _poseEncoder = new PoseTextureEncoder(scene.GraphicsDevice, _character, 1);
        _atlasRenderer = new PoseAtlasRenderer(1, 1, scene.GraphicsDevice, 1, _character, 1);
        _boneTransforms = new Matrix[_character.Bones.Count];
    }

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        if (Enabled)
        {
            // Viewport is a struct, so these assignments change only this local copy; only its
            // width and height, taken from the default camera's resolution, are used to size the
            // overlay.
            Viewport viewport = scene.GraphicsDevice.Viewport;
            viewport.X = 0;
            viewport.Y = 0;
            viewport.Width = scene.DefaultCamera.ResolutionWidth;
            viewport.Height = scene.DefaultCamera.ResolutionHeight;

            _poseRectangle = RenderPoseBounds(scene);
            _overlay.SetFromRectangle(_poseRectangle, viewport.Width, viewport.Height);
            // The overlay is placed one unit beyond the character's distance from the camera,
            // minus 0.01; e.g. a character 5 units away gives depth 6 and a transform at 5.99.
            float depth = (_character.CurrentPose.Translation - scene.DefaultCamera.Position).Length() + 1f;
            _overlay.SetTransform(TextureOverlay.ComputeDefaultViewMatrix(scene, depth - 0.01f));
            // The tint is set back to red on each draw because the second overlay below leaves it
            // blue.
            _overlay.Tint = Color.Red;
            _overlay.Draw(scene);

            _spineRectangle = CharacterScreenBounds.GetSpineBounds(_character, _character.CurrentPose, scene.DefaultCamera);
            // The spine rectangle reuses the transform set for the pose rectangle.
            _overlay.SetFromRectangle(_spineRectangle, viewport.Width, viewport.Height);
            _overlay.Tint = Color.Blue;
            _overlay.Draw(scene);
        }
    }

    private Rectangle RenderPoseBounds(Scene scene)
    {
        _frames[0].pose = _character.CurrentPose;

        // Save the device state
        bool alphaBlend = scene.GraphicsDevice.RenderState.AlphaBlendEnable;
        bool depthBuffer = scene.GraphicsDevice.RenderState.DepthBufferEnable;
        bool antiAlias = scene.GraphicsDevice.RenderState.MultiSampleAntiAlias;
        Viewport viewport = scene.GraphicsDevice.Viewport;
        DepthStencilBuffer depthStencil = scene.GraphicsDevice.DepthStencilBuffer;

        _poseEncoder.UpdateFromStates(_frames);
        _cameras[0] = scene.DefaultCamera;
        _atlasRenderer.Render(_poseEncoder.WeightTarget.GetTexture(), _cameras, 1);
        // With one frame and one camera, index 0 is the rectangle of the current pose seen from
        // the default camera.
        Rectangle rectangle = _atlasRenderer.ComputeRectangles()[0];

        // Restore the device state
        scene.GraphicsDevice.Viewport = viewport;
        // Restoring the saved viewport, depth-stencil buffer and render states leaves the graphics
        // device as it was for the overlay draws that follow.
        scene.GraphicsDevice.DepthStencilBuffer = depthStencil;
        scene.GraphicsDevice.RenderState.AlphaBlendEnable = alphaBlend;
        scene.GraphicsDevice.RenderState.DepthBufferEnable = depthBuffer;
        scene.GraphicsDevice.RenderState.MultiSampleAntiAlias = antiAlias;
        return rectangle;
    }
}
