/// <summary>
/// Reads and writes the wrapped effect parameter as a Vector3.
/// </summary>
public sealed class Vector3ParameterWrapper : telriNor.XnaIntegration.EffectParameterWrapper
{
    public Microsoft.Xna.Framework.Vector3 GetValue()
    {
        return param.GetValueVector3();
    }
    
    public void SetValue(Microsoft.Xna.Framework.Vector3 value)
    {
        param.SetValue(value);
    }
}
