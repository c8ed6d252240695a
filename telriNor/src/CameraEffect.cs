/*
 * Post-process effect that passes a color map, a depth map, the camera position and a scaled view
 * basis to a shader. The constructor caches six parameter handles and sets two fixed scalars once.
 * Render refreshes all six from its arguments on each call and then processes the color map.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;

public sealed class CameraEffect : PostProcessEffect
{
    protected EffectParameter ColorMap;
    protected EffectParameter DepthMap;
    protected EffectParameter CameraPosition;
    protected EffectParameter ViewDirection;
    protected EffectParameter ViewUp;
    protected EffectParameter ViewRight;

    public CameraEffect(GraphicsDevice device, SurfaceFormat format, int width, int height)
        : base(device, StringLookup.LoadString(-1634234973), format, width, height)
    {
        ColorMap = effect.Parameters[StringLookup.LoadString(-1634235006)];
        DepthMap = effect.Parameters[StringLookup.LoadString(-1634234982)];
        CameraPosition = effect.Parameters[StringLookup.LoadString(-1634234894)];
        ViewDirection = effect.Parameters[StringLookup.LoadString(-1634234929)];
        ViewUp = effect.Parameters[StringLookup.LoadString(-1634234927)];
        ViewRight = effect.Parameters[StringLookup.LoadString(-1634235354)];
        // These two parameters are set only here, to the constants 6 and 0.5, and Render never
        // changes them.
        effect.Parameters[StringLookup.LoadString(-1634235350)].SetValue(6f);
        effect.Parameters[StringLookup.LoadString(-1634235387)].SetValue(0.5f);
    }

    public Texture2D Render(Texture2D colorMap, Texture2D depthMap, Camera camera)
    {
        ColorMap.SetValue(colorMap);
        DepthMap.SetValue(depthMap);
        CameraPosition.SetValue(camera.Position);
        Vector3 direction = camera.Direction;
        Vector3 up = camera.Up;
        // Up is normalized before scaling, so its final length is UnitHeightAtUnitDistance. Right
        // is the normalized cross product of direction and up, scaled to UnitWidthAtUnitDistance,
        // so its length does not depend on the length of direction, which is passed as it is.
        up.Normalize();
        up *= camera.UnitHeightAtUnitDistance;
        Vector3 right = Vector3.Cross(direction, up);
        right.Normalize();
        right *= camera.UnitWidthAtUnitDistance;
        ViewDirection.SetValue(direction);
        ViewUp.SetValue(up);
        ViewRight.SetValue(right);
        // The color texture is both bound as ColorMap and passed as the processing source.
        return ProcessSource((TextureSurface)colorMap);
    }
}
