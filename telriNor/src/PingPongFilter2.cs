/*
 * Runs a shader pass repeatedly, alternating between two render targets and feeding each pass the
 * previous output through an extra effect parameter. ClearTargets clears both targets and resets
 * Result before a new sequence starts.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class PingPongFilter2 : EffectPass2
{
    private RenderTarget2D[] targets;
    private int currentIndex;
    private EffectParameter previousParameter;
    public Texture2D Result;

    public PingPongFilter2(GraphicsDevice device, int width, int height)
        : base(device, StringLookup.LoadString(-1634237592), SurfaceFormat.Vector4, width, height)
    {
        targets = new RenderTarget2D[2];
        for (int i = 0; i < targets.Length; i++)
        {
            targets[i] = new RenderTarget2D(device, width, height, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        }
        currentIndex = 0;
        target = targets[currentIndex];
        previousParameter = effect.Parameters[StringLookup.LoadString(-1634237626)];
    }

    public void ClearTargets()
    {
        for (int i = 0; i < targets.Length; i++)
        {
            device.SetRenderTarget(0, targets[i]);
            device.Clear(Color.TransparentBlack);
        }
        Result = null;
    }

    public override Texture2D Apply(Texture2D source)
    {
        // The previous Result is bound before base.Apply writes into the current target. The swap
        // afterwards means the next call writes into the other target, so the texture being read
        // is not the one being written. On the first call after ClearTargets, the bound value is
        // null.
        previousParameter.SetValue(Result);
        Result = base.Apply(source);
        currentIndex++;
        currentIndex %= 2;
        target = targets[currentIndex];
        return Result;
    }
}
