/*
 * Exports a frame range to a video file, one frame per OnComplete call. The current frame's pose
 * is drawn, and the back buffer is resolved into a texture. That texture is stretched by
 * SpriteBatch into a fixed 640x480 render target, read back as bytes and passed to VideoRecorder,
 * and Advance moves on. The range comes from the clip, or from the project's region of interest
 * when no clip is given. Finish releases the encoder.
 */
using telriNor.MotionCapture;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

internal sealed class VideoFrameExporter : Stage
{
    private VideoRecorder encoder;
    ResolveTexture2D backBufferCopy;
    byte[] data;
    RenderTarget2D destRT;
    int frameWidth, frameHeight;
    int beginFrame, endFrame;

    public VideoFrameExporter(MocapContext ctx, string filePath, TimelineClip clip)
        : base(ctx)
    {
        if (clip == null)
        {
            beginFrame = ctx.Project.RegionOfInterest.BeginFrame;
            endFrame = ctx.Project.RegionOfInterest.EndFrame;
        }
        else
        {
            beginFrame = clip.BeginFrame;
            endFrame = clip.EndFrame;
        }

        backBufferCopy = new ResolveTexture2D(
            ctx.GraphicsDevice,
            ctx.GraphicsDevice.PresentationParameters.BackBufferWidth,
            ctx.GraphicsDevice.PresentationParameters.BackBufferHeight,
            1, SurfaceFormat.Color);
        destRT = new RenderTarget2D(
            ctx.GraphicsDevice,
            640,
            480,
            1,
            SurfaceFormat.Color,
            ctx.GraphicsDevice.PresentationParameters.MultiSampleType,
            ctx.GraphicsDevice.PresentationParameters.MultiSampleQuality,
            RenderTargetUsage.PreserveContents);

        encoder = new VideoRecorder(filePath, destRT.Width, destRT.Height, ctx.TimePerFrame);
        // Four bytes per pixel for SurfaceFormat.Color: 640 x 480 x 4 = 1,228,800 bytes.
        data = new byte[destRT.Width * destRT.Height * 4];
    }
    public override int BeginFrame
    {
        get { return beginFrame; }
    }
    public override int EndFrame
    {
        get { return endFrame; }
    }

    protected override void OnStart()
    {
    }

    protected override void OnComplete()
    {
        Context.Character3D.CurrentPose = Context.Project.Frames[Context.CurrentFrame].pose.Clone();
        Context.Scene.Draw();

        // The viewport size becomes the source rectangle copied from the resolved back buffer.
        Viewport vp = Context.GraphicsDevice.Viewport;
        frameWidth = vp.Width;
        vp = Context.GraphicsDevice.Viewport;

        frameHeight = vp.Height;
        // The back buffer is resolved before the render target changes, while it still holds the
        // drawn scene.
        Context.GraphicsDevice.ResolveBackBuffer(backBufferCopy);
        Context.GraphicsDevice.SetRenderTarget(0, destRT);
        Context.GraphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.Color.Black);
        Context.Scene.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
        CopyResolvedTexture();
        Context.Scene.SpriteBatch.End();
        Context.GraphicsDevice.SetRenderTarget(0, null);
        destRT.GetTexture().GetData<byte>(data);
        // Starting at index 3 and stepping by 4 sets every pixel's alpha byte to 255, so written
        // frames are fully opaque.
        for (int i = 3; i < data.Length; i+=4)
        {
            data[i] = byte.MaxValue;
        }
        encoder.WriteFrameData(data);

        Advance();
    }

    protected void CopyResolvedTexture()
    {
        DrawTextureToTarget(backBufferCopy, new Rectangle(0, 0, frameWidth, frameHeight));
    }

    protected void DrawTextureToTarget(Texture2D texture, Rectangle source)
    {
        // Stretches the source rectangle to fill the whole target without keeping aspect, so a
        // 1280x720 viewport is squeezed to 640x480.
        Context.Scene.SpriteBatch.Draw(texture,
        new Rectangle(0, 0, destRT.Width, destRT.Height),
        new Rectangle?(source),
        Microsoft.Xna.Framework.Graphics.Color.White);
    }

    protected override void Finish()
    {
        encoder.Release();
        encoder = null;
    }
}
