using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class DisposableBundle
{		
	public readonly ColorBinding layer0, layer1, layer2, layer3, layer4, layer5, layer6;
	public readonly ColorRangeRenderer surface0, surface1, surface2;
	static readonly Color _ChromaKey = Color.Black;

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
