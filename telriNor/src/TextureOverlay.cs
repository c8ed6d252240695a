/*
 * Draws a camera-facing textured quad through the scene's default effect. Render chooses the
 * texture: when enabled and both inputs exist, it runs a depth-to-color calibration sized to the
 * color texture, and otherwise it shows the color texture as is. ComputeViewMatrix builds a world
 * matrix that stretches the unit-square mesh from CreateVertices to fill the viewport at a given
 * distance. RenderScene draws it once with flipped culling and alpha capped at 0.5, then restores
 * both.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using velveMex;
using telriNor.Optics;
using Camera = telriNor.Optics.Camera;
using telriNor.SceneGraph;

public sealed class TextureOverlay : ShadedMesh
{
    #region Fields
    private Texture2D _texture;
    private DepthToColorEffect _depthToColor;
    private bool m_enabled;
    #endregion Fields

    #region Constructors
    public TextureOverlay()
    {
        this.cullMode = CullMode.CullCounterClockwiseFace;
        this.IsVisible = false;
        this.lightingEnabled = false;
    }
    #endregion Constructors

    #region Properties
    public bool GetEnabled()
    {
        return m_enabled;
    }

    public void SetEnabled(bool value)
    {
        this.m_enabled = value;
    }
    #endregion Properties

    #region Methods
    public void Render(GraphicsDevice device, Texture2D undepthTexture, Texture2D colorTexture, IDepthToColorApproximation approximation)
    {
        if (this.GetEnabled() && colorTexture != null && undepthTexture != null)
        {
            // The effect is rebuilt only when absent or when the color texture's size changes,
            // e.g. going from 640x480 to 1280x720 replaces it, while repeated frames at one size
            // reuse it.
            if (this._depthToColor == null || this._depthToColor.GetWidth() != colorTexture.Width || this._depthToColor.GetHeight() != colorTexture.Height)
            {
                _depthToColor = new DepthToColorEffect(device, SurfaceFormat.Vector4, colorTexture.Width, colorTexture.Height);
            }
            this._texture = this._depthToColor.ApplyCalibration(undepthTexture, colorTexture, approximation);
        }
        else
        {
            // The texture shown may be null here, in which case Draw binds no texture.
            this._texture = colorTexture;
        }
    }

    public void SetOutputTexture(Texture2D texture)
    {
        this._texture = texture;
    }

    public void RenderScene(Scene scene)
    {
        // Both settings changed here are read by Draw, so they are restored afterward; e.g. alpha
        // 0.8 draws at 0.5 and returns to 0.8, while alpha 0.3 stays 0.3.
        this.cullMode = CullMode.CullClockwiseFace;

        float alpha = this.GetAlpha();
        this.SetAlpha(Math.Min(alpha, 0.5f));

        this.Draw(scene);

        this.SetAlpha(alpha);
        this.cullMode = CullMode.CullCounterClockwiseFace;
    }

    public static Matrix ComputeDefaultViewMatrix(Scene scene, float distance)
    {
        return ComputeViewMatrix(scene, distance, scene.DefaultCamera);
    }

    public static Matrix ComputeViewMatrix(Scene scene, float distance, Camera camera)
    {
        // The point distance units down the camera's negative Z gives the screen depth at which
        // the viewport corners are unprojected, so the corners span the visible rectangle at that
        // distance.
        var center = Vector3.Transform(new Vector3(0, 0, -distance), camera.Transform);
        var screenZ = scene.GraphicsDevice.Viewport.Project(center, camera.Projection, camera.View, Matrix.Identity).Z;

        var topLeft = scene.GraphicsDevice.Viewport.Unproject(new Vector3(0, 0, screenZ), camera.Projection, camera.View, Matrix.Identity);
        var bottomRight = scene.GraphicsDevice.Viewport.Unproject(new Vector3(scene.GraphicsDevice.Viewport.Width, scene.GraphicsDevice.Viewport.Height, screenZ), camera.Projection, camera.View, Matrix.Identity);

        var cameraRotationInvert = Matrix.Invert(camera.RotationTransform);

        // The corner difference is rotated into camera space and made positive, giving the
        // rectangle's width and height regardless of camera orientation.
        var size = topLeft - bottomRight;
        size = Vector3.Transform(size, cameraRotationInvert);//Transform into the orientation of the camera
        size.X = Math.Abs(size.X);
        size.Y = Math.Abs(size.Y);

        // E.g. a visible area of 4 by 3 scales the quad to 4x3 and shifts it by (-2, -1.5,
        // -distance), centering it on the view axis before the camera transform places it in the
        // world.
        return Matrix.CreateScale(size.X, size.Y, 1) * Matrix.CreateTranslation(new Vector3(size.X * -.5F, size.Y * -.5F, -distance)) * camera.Transform;
    }

    public override void Update(Scene scene) { }
    public override void UpdateTarget(Scene scene, Vector3 mouseCoord) { }

    public override void Draw(Scene scene)
    {
        // An alpha of zero or less skips drawing and leaves render state unchanged; otherwise
        // blending stays enabled afterward, while the texture is cleared so later users of the
        // shared effect do not inherit it.
        if (this.GetAlpha() > 0f)
        {
            scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;

            scene.DefaultEffect.Texture = this._texture;
            scene.DefaultEffect.TextureEnabled = true;
            scene.DefaultEffect.Alpha = this.GetAlpha();

            base.Draw(scene);

            scene.DefaultEffect.Texture = null;
            scene.DefaultEffect.TextureEnabled = false;
        }
    }

    protected override SkinnedVertex2[] CreateVertices()
    {
        // Triangles (0,1,2) and (0,2,5) cover the unit square at z = 0, with V flipped so the
        // texture's top row lands at y = 1.
        var v = new SkinnedVertex2[6];
        var texTopLeft = new Vector2(0, 0);
        var texTopRight = new Vector2(1, 0);
        var texBottomLeft = new Vector2(0, 1);
        var texBottomRight = new Vector2(1, 1);
        v[0].Position = new Vector3(0, 1, 0); v[0].TexCoord = texTopLeft;
        v[1].Position = new Vector3(1, 1, 0); v[1].TexCoord = texTopRight;
        v[2].Position = new Vector3(1, 0, 0); v[2].TexCoord = texBottomRight;
        v[3].Position = v[0].Position; v[3].TexCoord = v[0].TexCoord;
        v[4].Position = v[2].Position; v[4].TexCoord = v[2].TexCoord;
        v[5].Position = new Vector3(0, 0, 0); v[5].TexCoord = texBottomLeft;

        return v;
    }
    #endregion Methods
}
