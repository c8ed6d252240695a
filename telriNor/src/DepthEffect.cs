/*
 * Runs a shader pass over a source texture with a camera's position and a scaled view basis.
 * Parameters are bound by the shader names given, not by field name. The texture goes to
 * worldMatrixT, the position to inverseProjectionMatrix, the direction to cameraPosition, and up
 * and right to a and b.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;

public sealed class DepthEffect : PostProcessEffect
{
    protected EffectParameter textureParam;
    protected EffectParameter cameraPositionParam;
    protected EffectParameter cameraDirectionParam;
    protected EffectParameter cameraUpParam;
    protected EffectParameter cameraRightParam;

    public DepthEffect(GraphicsDevice device, int resolutionWidth, int resolutionHeight)
        : base(device, "ClipBasedTexturing", SurfaceFormat.Vector4, resolutionWidth, resolutionHeight)
    {
        this.textureParam = this.effect.Parameters["worldMatrixT"];
        this.cameraPositionParam = this.effect.Parameters["inverseProjectionMatrix"];
        this.cameraDirectionParam = this.effect.Parameters["cameraPosition"];
        this.cameraUpParam = this.effect.Parameters["a"];
        this.cameraRightParam = this.effect.Parameters["b"];

        this.effect.Parameters["texScale"].SetValue(6f);
        this.effect.Parameters["maxDif"].SetValue(0.5f);
    }

    public Texture2D ApplyCamera(Texture2D source, Camera camera)
    {
        this.textureParam.SetValue(source);

        this.cameraPositionParam.SetValue(camera.Position);

        Vector3 direction = camera.Direction;

        Vector3 up = camera.Up;
        // Up is normalized and then scaled. For example, an up vector of any length with a unit
        // height of 0.8 becomes a vector of length 0.8.
        up.Normalize();
        up *= camera.UnitHeightAtUnitDistance;
        Vector3 right = Vector3.Cross(direction, up);
        // The cross product's length depends on its inputs, so right is normalized before it is
        // scaled to the unit width.
        right.Normalize();
        right *= camera.UnitWidthAtUnitDistance;

        this.cameraDirectionParam.SetValue(direction);
        this.cameraUpParam.SetValue(up);
        this.cameraRightParam.SetValue(right);

        return this.ProcessSource((TextureSurface)source);
    }
}
