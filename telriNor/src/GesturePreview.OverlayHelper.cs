/*
 * Gives both layouts thickness 32, size 64 and a pure blue fill; they differ only in shadow colour
 * and placement.
 */
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class StyleDefaults : LayoutPair
{
	public StyleDefaults()
	{
		Secondary.Thickness = 32;
		Secondary.Size = 64;
		Primary.Thickness = Secondary.Thickness;
		Primary.Size = Secondary.Size;
		Secondary.FillColor = new Color(0, 0, 255);
		Primary.FillColor = Secondary.FillColor;
		Secondary.ShadowColor = new Color(128, 0, 255, 255);
		Primary.ShadowColor = new Color(128, 255, 255, 0);
		// Both offsets move up by half the size (32), and Primary also gets an origin of (0, 32).
		Secondary.Offset = new Vector2(0, -Secondary.Size / 2);
		Primary.Origin = new Vector2(0, Secondary.Size / 2);
		Primary.Offset = new Vector2(0, -Primary.Size / 2);
	}
}
