/*
 * Gets and sets the wrapped effect parameter param as a single float.
 */
using telriNor.XnaIntegration;

public sealed class EffectFloatParameter : EffectParameterWrapper
{
    public float GetValue()
    {
        return param.GetValueSingle();
    }

    public void SetValue(float value)
    {
        param.SetValue(value);
    }
}
