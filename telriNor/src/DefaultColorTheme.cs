using Microsoft.Xna.Framework.Graphics;

public sealed class DefaultColorTheme : LayoutPair
{
    public DefaultColorTheme()
    {
        // Primary and Secondary share one FillColor value and differ only in ShadowColor.
        Secondary.FillColor = new Microsoft.Xna.Framework.Graphics.Color(128, 255, 0, 0);
        Primary.FillColor = Secondary.FillColor;
        Secondary.ShadowColor = new Microsoft.Xna.Framework.Graphics.Color(128, 255, 0, 255);
        Primary.ShadowColor = new Microsoft.Xna.Framework.Graphics.Color(128, 0, 255, 0);
    }
}
