using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Renders image strips as stacked tiles into a single render target.
/// </summary>
public sealed class ScreenSpaceTileRenderer : PostProcessEffect
{
	private int tileCount;
	private EffectParameter offsetParameter;
	private int tileHeight;
	private int columnCount;
	protected EffectParameter textureParameter;
	private int targetWidth;
	private int sourceHeight;
	private EffectParameter scaleParameter;

	public ScreenSpaceTileRenderer(GraphicsDevice graphicsDevice, string effectName, int tileCount, SurfaceFormat format, int sourceWidth, int sourceHeight, int tileHeight)
		: base(graphicsDevice, effectName, format, 1, tileHeight * tileCount)
	{
		this.tileCount = tileCount;
		this.tileHeight = tileHeight;
		offsetParameter = effect.Parameters[StringLookup.LoadString(-1634234704)];
		textureParameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
		scaleParameter = effect.Parameters[StringLookup.LoadString(-1634234748)];
		SetScale(1f);
		targetWidth = target.Width;
		this.sourceHeight = sourceHeight;
		// Splits the source into columns of the target's width, rounding up. A 1000-pixel source
		// into a 256-wide target gives 4 columns, and the last one is clipped to 1000 - 768 = 232
		// pixels.
		columnCount = (int)Math.Ceiling((double)sourceWidth / (double)targetWidth);
		sampler = new QuadRenderer(graphicsDevice, target.Width, target.Height, columnCount);
		Rectangle destination = new Rectangle(0, 0, 0, 0);
		Rectangle source = new Rectangle(0, 0, 0, 0);
		for (int i = 0; i < columnCount; i++)
		{
			source.Width = target.Width;
			source.X = target.Width * i;
			// Clips the final column so it does not read past the source width.
			if (source.Right > sourceWidth)
			{
				source.Width = sourceWidth - source.X;
			}
			source.Height = this.sourceHeight;
			source.Y = 0;
			destination.Width = source.Width;
			destination.Height = source.Height;
			sampler.BuildQuad(sourceWidth, sourceHeight, destination, source, i);
		}
		sampler.CreateBuffers();
		// Starts from transparent black, because DrawTile adds onto whatever the target already
		// holds.
		ClearTarget();
	}

	public float GetScale()
	{
		return scaleParameter.GetValueSingle();
	}

	public void SetScale(float scale)
	{
		scaleParameter.SetValue(scale);
	}

	public int GetTileCount()
	{
		return tileCount;
	}

	public void ClearTarget()
	{
		BindTarget();
		device.Clear(ClearOptions.Target, Color.TransparentBlack, 1f, 0);
		RestoreTarget();
	}

	public void DrawTile(TextureSurface surface, int tileIndex)
	{
		Vector2 offset = new Vector2(0f, 0f);
		float halfHeight = target.Height / 2f;
		// Clip space spans 2 units over the target height, so pixels are divided by half the
		// height. With a 256-high target and 64-pixel tiles, tile 2 shifts by -128/128 = -1, which
		// is half the target downward.
		offset.Y = -(float)(tileIndex * tileHeight) / halfHeight;
		offsetParameter.SetValue(offset);
		BindTarget();
		textureParameter.SetValue((Texture2D)surface);
		effect.Begin(SaveStateMode.None);
		effect.CurrentTechnique.Passes[0].Begin();
		device.RenderState.AlphaBlendEnable = true;
		device.RenderState.AlphaBlendOperation = BlendFunction.Add;
		// One/One blending sums each draw into the target, so redrawing a tile without ClearTarget
		// adds to the old values.
		device.RenderState.SourceBlend = Blend.One;
		device.RenderState.DestinationBlend = Blend.One;
		sampler.DrawAll();
		effect.CurrentTechnique.Passes[0].End();
		effect.End();
		// Switches blending off again so later drawing on the device is not additive.
		device.RenderState.AlphaBlendEnable = false;
		RestoreTarget();
	}
}
