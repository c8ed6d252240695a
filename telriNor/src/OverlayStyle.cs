/*
 * Plain settings object for drawing one overlay element, which can chain a nested child style; the
 * constructor only sets defaults.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

public sealed class OverlayStyle
{
    public Color FillColor;
    public Color ShadowColor;
    public float Thickness;
    public float Size;
    public float Angle;
    public OverlayStyle Child;
    public int Depth;
    public Vector2 Origin;
    public Vector2 Offset;
    public int PartIndex;
    public OverlayStyle()
    {
        FillColor = new Color(255, 255, 255);
        ShadowColor = new Color(64, 255, 0, 0);
        Size = 50;
        Thickness = 20;
        Angle = 0;
        // Offset is worked out once from Size, giving (0, -25); changing Size later does not move
        // it.
        Offset = new Vector2(0, -Size / 2);
        Origin = new Vector2(0, 0);
    }
}
