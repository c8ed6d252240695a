/*
 * Wraps an effect pass and exposes one shader parameter, looked up by name at construction, as an
 * int. Reads truncate the stored float toward zero, so a stored 2.9 would read back as 2.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class ParameterizedEffect : EffectPass2
{
    protected EffectParameter valueParameter;

    public ParameterizedEffect(GraphicsDevice device, SurfaceFormat format, int width, int height)
        : base(device, StringLookup.LoadString(-1634236381), format, width, height)
    {
        valueParameter = effect.Parameters[StringLookup.LoadString(-1634234595)];
    }

    public int GetValue()
    {
        return (int)valueParameter.GetValueSingle();
    }

    public void SetValue(int value)
    {
        valueParameter.SetValue(value);
    }
}
