/*
 * Post-process effect that alternates between two render targets so each frame's shader can read
 * the previous output as a texture while rendering into the other target. ClearTargets blacks both
 * and drops Output, so the next frame sees null as its previous texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class PingPongFilter : PostProcessEffect
{
	protected RenderTarget2D[] PingPongTargets;
	protected int PingPongIndex;
	protected EffectParameter TextureParameter;
	public Texture2D Output;

	protected PingPongFilter(GraphicsDevice graphicsDevice, string effectName, SurfaceFormat format, int width, int height) : base(graphicsDevice, effectName, format, width, height)
	{
		this.PingPongTargets = new RenderTarget2D[2];
		this.PingPongTargets[0] = this.target;
		// PreserveContents keeps this target's pixels when other targets are bound.
		this.PingPongTargets[1] = new RenderTarget2D(graphicsDevice, width, height, 1, format, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
		this.PingPongIndex = 0;
		this.target = this.PingPongTargets[this.PingPongIndex];
		this.TextureParameter = this.effect.Parameters[StringLookup.LoadString(-1634237626)];
	}

	public void ClearTargets()
	{
		for (int i = 0; i < this.PingPongTargets.Length; i++)
		{
			this.device.SetRenderTarget(0, this.PingPongTargets[i]);
			this.device.Clear(Color.Black);
		}
		this.device.SetRenderTarget(0, null);
		this.Output = null;
	}

	public virtual Texture2D ProcessFrame(Texture2D source)
	{
		// Must be set before rendering: the shader reads the last output, which is null on the
		// first call.
		this.TextureParameter.SetValue(this.Output);
		this.Output = this.ProcessSource(source);
		this.PingPongIndex++;
		this.PingPongIndex %= 2;
		// Flips 0 to 1 and back, so the next render does not overwrite the texture just returned.
		this.target = this.PingPongTargets[this.PingPongIndex];
		return this.Output;
	}
}
