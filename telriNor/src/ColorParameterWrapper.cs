using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Exposes an effect parameter as a colour, stored as a Vector4 of 0–1 RGBA.
/// </summary>
public sealed class ColorParameterWrapper : telriNor.XnaIntegration.EffectParameterWrapper
{
    public Color GetColor()
    {
        return new Color(this.param.GetValueVector4());
    }

    public void SetColor(Color value)
    {
        this.param.SetValue(value.ToVector4());
    }
}
