/// <summary>
/// Gives typed Vector2 get and set access to the inherited effect parameter param.
/// </summary>
public sealed class Vector2ParameterWrapper : telriNor.XnaIntegration.EffectParameterWrapper
{
    public Microsoft.Xna.Framework.Vector2 GetValue()
    {
        return param.GetValueVector2();
    }
    
    public void SetValue(Microsoft.Xna.Framework.Vector2 value)
    {
        param.SetValue(value);
    }
}
