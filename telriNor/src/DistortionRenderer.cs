using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;

/// <summary>
/// Shows the current camera's video frame over the whole view at the component's alpha: the
/// background frame when SourceOnly is set, otherwise the foreground frame. SetTextures must be
/// called again whenever the camera changes.
/// </summary>
public sealed class DistortionRenderer : SceneComponent
{
    private Texture2D foreground;
    private RestorableTexture2D background;
    private telriNor.Optics.Camera camera;
    private bool sourceOnly;
    private bool distortionEnabled;

    public bool GetSourceOnly()
    {
        return sourceOnly;
    }

    public void SetSourceOnly(bool value)
    {
        sourceOnly = value;
    }

    public void SetDistortionEnabled(bool value)
    {
        distortionEnabled = value;
    }

    public void SetTextures(GraphicsDevice device, Texture2D foreground, RestorableTexture2D background, telriNor.Optics.Camera camera)
    {
        this.foreground = foreground;
        this.background = background;
        this.camera = camera;
    }

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        Texture2D texture = sourceOnly ? background : foreground;
        if (texture == null || camera == null || GetAlpha() <= 0f)
            return;

        Viewport viewport = scene.GraphicsDevice.Viewport;
        scene.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
        scene.SpriteBatch.Draw(texture, new Rectangle(0, 0, viewport.Width, viewport.Height), new Color(Color.White, GetAlpha()));
        scene.SpriteBatch.End();
    }
}
