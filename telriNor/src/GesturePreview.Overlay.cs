using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class DisposableBundle
{		
	public readonly ColorBinding layer0, layer1, layer2, layer3, layer4, layer5, layer6;
	public readonly ColorRangeRenderer surface0, surface1, surface2;
	static readonly Color _ChromaKey = Color.Black;

	/// <summary>
	/// The seven colour slots are keyed, in order, by the texture's colours in order of first
	/// appearance, the chroma key left out; each slot starts with its own colour. The surfaces
	/// blend the shirt into the pants, the shirt into the arms and the arms into the hands. Which
	/// texture colours mark which part, and the colours of each surface band, are not part of this
	/// source, so the bands are empty.
	/// </summary>
	public DisposableBundle(PaletteTexture palette)
	{
		List<Color> keys = new List<Color>(palette.GetPaletteColors());
		keys.Remove(_ChromaKey);
		ColorBinding[] layers = new ColorBinding[7];
		for (int i = 0; i < layers.Length; i++)
		{
			layers[i] = new ColorBinding(keys[i], keys[i]);
			layers[i].Attach(palette);
		}
		layer0 = layers[0]; layer1 = layers[1]; layer2 = layers[2]; layer3 = layers[3];
		layer4 = layers[4]; layer5 = layers[5]; layer6 = layers[6];
		surface0 = new ColorRangeRenderer(new Color[0]);
		surface0.Initialize(palette, layer2, layer3);
		surface1 = new ColorRangeRenderer(new Color[0]);
		surface1.Initialize(palette, layer2, layer6);
		surface2 = new ColorRangeRenderer(new Color[0]);
		surface2.Initialize(palette, layer6, layer0);
	}

	/// <summary>
	/// Calls Apply on the three surfaces only; the layers are not touched.
	/// </summary>
	public void DisposeAll()
	{
		surface0.Apply();
		surface1.Apply();
		surface2.Apply();
	}
}
