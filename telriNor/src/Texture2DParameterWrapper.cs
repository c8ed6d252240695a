/// <summary>
/// Gives typed Texture2D get and set access to the inherited effect parameter param, with no
/// conversion of its own.
/// </summary>
public sealed class Texture2DParameterWrapper : telriNor.XnaIntegration.EffectParameterWrapper
{
    public Microsoft.Xna.Framework.Graphics.Texture2D GetTexture()
    {
        return param.GetValueTexture2D();
    }
    
    public void SetTexture(Microsoft.Xna.Framework.Graphics.Texture2D value)
    {
        param.SetValue(value);
    }
}
