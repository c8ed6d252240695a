/*
 * Exposes the effect's Background parameter as an XNA Color, converting through Vector4 in both
 * directions; the parameter is looked up once in the constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class ColorEffectParameter : EffectPass2
{
    protected EffectParameter parameter;

    public ColorEffectParameter(GraphicsDevice device, string name, SurfaceFormat format, int width, int height)
        : base(device, name, format, width, height)
    {
        parameter = effect.Parameters["Background"];
    }

    public Color GetColor()
    {
        return new Color(parameter.GetValueVector4());
    }

    public void SetColor(Color value)
    {
        parameter.SetValue(value.ToVector4());
    }
}
