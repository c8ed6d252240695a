using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class StyleDefaults : LayoutPair
{
	public StyleDefaults()
	{
		// Primary copies Secondary's radius, size and selected colour, so Secondary must be set
		// first.
		Secondary.DotRadius = 32;
		Secondary.DotSize = 64;
		Primary.DotRadius = Secondary.DotRadius;
		Primary.DotSize = Secondary.DotSize;
		Secondary.DotSelectedColor = new Color(0, 0, 255);
		Primary.DotSelectedColor = Secondary.DotSelectedColor;
		Secondary.DotDeselectedColor = new Color(128, 0, 255, 255);
		Primary.DotDeselectedColor = new Color(128, 255, 255, 0);
		// A half-dot offset of 32 moves the selected dot up and Primary's deselected dot down.
		Secondary.DotSelectedOffset = new Vector2(0, -Secondary.DotSize / 2);
		Primary.DotDeselectedOffset = new Vector2(0, Secondary.DotSize / 2);
		Primary.DotSelectedOffset = new Vector2(0, -Primary.DotSize / 2);
	}
}
