/*
 * A stage that does nothing on start or finish. On completion it clears the device to cyan,
 * presents that frame and advances.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class ClearScreenView : Stage
{
    public ClearScreenView(telriNor.MotionCapture.MocapContext context) : base(context)
    {
    }

    protected override void OnStart()
    {
    }

    protected override void OnComplete()
    {
        Context.GraphicsDevice.Clear(Color.Cyan);
        Context.GraphicsDevice.Present();
        Advance();
    }

    protected override void Finish()
    {
    }
}
