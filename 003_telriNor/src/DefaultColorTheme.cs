using Microsoft.Xna.Framework.Graphics;

public sealed class DefaultColorTheme : LayoutPair
{
    public DefaultColorTheme()
    {
        // Primary and Secondary share one hzj value and differ only in hzk.
        Secondary.hzj = new Microsoft.Xna.Framework.Graphics.Color(128, 255, 0, 0);
        Primary.hzj = Secondary.hzj;
        Secondary.hzk = new Microsoft.Xna.Framework.Graphics.Color(128, 255, 0, 255);
        Primary.hzk = new Microsoft.Xna.Framework.Graphics.Color(128, 0, 255, 0);
    }
}
