/*
 * Links the palette entry keyed by the back color to a texture; Attach stores the texture and
 * writes the fore color there, and must run before ResolveColor or SetColor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class ColorBinding
{
    private Color _back;
    private Color _fore;
    private PaletteTexture _tex;

    public ColorBinding(Color back, Color fore)
    {
        this._back = back;
        this._fore = fore;
    }

    public Color ResolveColor()
    {
        return _tex.GetPaletteColor(_back);
    }

    public void SetColor(Color color)
    {
        _tex.SetPaletteColor(_back, color);
    }

    public void Attach(PaletteTexture tex)
    {
        _tex = tex;
        tex.SetPaletteColor(_back, _fore);
    }
}
