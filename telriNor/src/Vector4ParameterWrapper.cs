/*
 * Reads and writes a Vector4 through the effect parameter inherited as param.
 */
using Microsoft.Xna.Framework;
using telriNor.XnaIntegration;

public sealed class Vector4ParameterWrapper : EffectParameterWrapper
{
    public Vector4 GetVector4()
    {
        return this.param.GetValueVector4();
    }

    public void SetVector4(Vector4 value)
    {
        this.param.SetValue(value);
    }
}
