/*
 * Builds a palette post-process for a texture. Each distinct source color gets a palette slot in
 * first-seen order, and an index texture stores each pixel's slot as a normalized float. Callers
 * recolor by editing palette entries. CreateMappedTexture then uploads the palette and renders the
 * index texture through the effect, with both textures bound to it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

public sealed class PaletteTexture : PostProcessEffect
{
	private Texture2D sourceTexture;
	private Color[] sourcePixels;
	private float[] pixelIndices;
	private Texture2D indexTexture;
	private Color[] paletteColors;
	private Texture2D paletteTexture;
	private EffectParameter indexTextureParameter;
	private EffectParameter paletteTextureParameter;
	private List<Color> uniqueColors;
	private Dictionary<Color, int> colorIndices;

	public PaletteTexture(Texture2D texture)
		: base(texture.GraphicsDevice, StringLookup.LoadString(-1634235936), SurfaceFormat.Color, texture.Width, texture.Height)
	{
		sourceTexture = texture;
		sourcePixels = new Color[texture.Width * texture.Height];
		texture.GetData<Color>(0, null, sourcePixels, 0, sourcePixels.Length);
		// BuildPalette must run first, because BuildIndexTexture reads colorIndices and the
		// palette length.
		BuildPalette();
		BuildIndexTexture();
		indexTextureParameter = GetEffect().Parameters[StringLookup.LoadString(-1634235908)];
		paletteTextureParameter = GetEffect().Parameters[StringLookup.LoadString(-1634235959)];
		indexTextureParameter.SetValue(indexTexture);
		paletteTextureParameter.SetValue(paletteTexture);
	}

	public Color[] GetPaletteColors()
	{
		return paletteColors;
	}

	public int GetColorIndex(Color color)
	{
		// Only colors present in the source texture have an index; any other color makes the
		// dictionary throw KeyNotFoundException.
		return colorIndices[color];
	}

	public Color GetUniqueColor(int index)
	{
		return uniqueColors[index];
	}

	public Color GetPaletteColor(Color color)
	{
		return paletteColors[GetColorIndex(color)];
	}

	public void SetPaletteColor(Color original, Color replacement)
	{
		// Changes only the CPU copy; the GPU palette is updated on the next CreateMappedTexture
		// call.
		paletteColors[GetColorIndex(original)] = replacement;
	}

	private void BuildPalette()
	{
		uniqueColors = new List<Color>(512);
		for (int i = 0; i < sourcePixels.Length; i++)
		{
			Color color = sourcePixels[i];
			// The linear search keeps first-seen order, comparing each pixel against every palette
			// entry found so far.
			if (!uniqueColors.Contains(color))
			{
				uniqueColors.Add(color);
			}
		}
		paletteColors = uniqueColors.ToArray();
		paletteTexture = new Texture2D(device, paletteColors.Length, 1, 1, TextureUsage.None, SurfaceFormat.Color);
		paletteTexture.SetData<Color>(paletteColors);
		colorIndices = new Dictionary<Color, int>(uniqueColors.Count);
		for (int i = 0; i < uniqueColors.Count; i++)
		{
			colorIndices.Add(uniqueColors[i], i);
		}
	}

	private void BuildIndexTexture()
	{
		pixelIndices = new float[sourcePixels.Length];
		for (int i = 0; i < sourcePixels.Length; i++)
		{
			int index = colorIndices[sourcePixels[i]];
			pixelIndices[i] = PostProcessEffect.ToNormalized(index, paletteColors.Length);
		}
		indexTexture = new Texture2D(device, sourceTexture.Width, sourceTexture.Height, 1, TextureUsage.None, SurfaceFormat.Single);
		indexTexture.SetData<float>(pixelIndices);
	}

	public Texture2D CreateMappedTexture()
	{
		// Uploading here makes palette edits made since the last call visible in the rendered
		// result.
		paletteTexture.SetData<Color>(paletteColors);
		device.RenderState.ColorWriteChannels = ColorWriteChannels.All;
		Texture2D result = ProcessSource((TextureSurface)indexTexture);
		result.GenerateMipMaps(TextureFilter.Linear);
		return result;
	}
}
