/*
 * Gets and sets a Matrix through param, the effect parameter held by the EffectParameterWrapper
 * base.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Colors = Microsoft.Xna.Framework.Graphics.Color;

public sealed class MatrixParameterWrapper : EffectParameterWrapper
{
    public Matrix GetMatrix()
    {
        return param.GetValueMatrix();
    }

    public void SetMatrix(Matrix value)
    {
        param.SetValue(value);
    }
}
