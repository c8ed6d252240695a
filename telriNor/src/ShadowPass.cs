/*
 * Post-process pass that runs the "RasterizeProjectivity" effect into a Vector4 target one column
 * per camera and height rows tall. The constructor caches the effect parameters and sets the
 * camera count and a normalized character depth once. UpdateCameras must be called whenever
 * cameras change, to upload per-camera view-projection matrices, positions, model scales and
 * aspect ratios. RenderTexture then binds an input map and processes the whole region. The
 * constructor's camera list fixes every array size.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.Optics;
using System.Collections.Generic;

public sealed class ShadowPass : PostProcessEffect
{
    private readonly Character3D character;

    private readonly int height;

    private readonly List<Camera> cameras;

    private readonly int layerIndex;

    private readonly float characterDepth;

    private readonly EffectParameter cameraCountParameter;

    private readonly EffectParameter cameraMatrixParameter;

    private readonly EffectParameter cameraOriginParameter;

    private readonly EffectParameter characterDepthParameter;

    private readonly EffectParameter cameraModelScaleParameter;

    private readonly EffectParameter cameraAspectRatioParameter;

    private readonly EffectParameter mapToRasterizeParameter;

    /// <summary>
    /// Sized from the constructor's camera list; UpdateCameras with more cameras throws
    /// IndexOutOfRangeException, and with fewer it leaves the trailing entries at their previous
    /// values.
    /// </summary>
    private readonly Microsoft.Xna.Framework.Matrix[] cameraMatrices;

    private readonly Microsoft.Xna.Framework.Vector3[] cameraOrigins;

    private readonly float[] modelScales;

    private readonly float[] aspectRatios;

    public ShadowPass(GraphicsDevice graphicsDevice, int height, Character3D character, List<Camera> cameras, int layerIndex) :
        base(graphicsDevice, "RasterizeProjectivity",
              SurfaceFormat.Vector4, cameras.Count, height)
    {
        this.character = character;
        this.height = height;
        this.cameras = cameras;
        this.layerIndex = layerIndex;

        effect.Parameters["Debug"].GetValueInt32();

        cameraMatrices = new Microsoft.Xna.Framework.Matrix[cameras.Count];
        cameraOrigins = new Microsoft.Xna.Framework.Vector3[cameras.Count];
        cameraCountParameter = effect.Parameters["CameraCount"];
        cameraMatrixParameter = effect.Parameters["CameraMatrix"];
        cameraOriginParameter = effect.Parameters["CameraOrigin"];
        characterDepthParameter = effect.Parameters["CharacterDepth"];
        cameraModelScaleParameter = effect.Parameters["CameraModelScale"];
        cameraAspectRatioParameter = effect.Parameters["CameraAspectRatio"];
        mapToRasterizeParameter = effect.Parameters["MapToRasterize"];
        // Depth is the middle spine's bone index passed through ToNormalized together with the
        // bone count, set once because the skeleton doesn't change here.
        characterDepth = ComputeCharacterDepth(character.MiddleSpine.Index);
        characterDepthParameter.SetValue(characterDepth);
        cameraCountParameter.SetValue(cameras.Count);

        modelScales = new float[cameras.Count];
        aspectRatios = new float[cameras.Count];
    }

    public void UpdateCameras(List<Camera> cameras)
    {
        for (int i = 0; i < cameras.Count; i++)
        {
            // The ref locals write straight into the array elements, which are uploaded together
            // after the loop.
            ref var matrix = ref cameraMatrices[i];
            // With XNA's row-vector convention this product applies view first, then projection.
            matrix = cameras[i].View * cameras[i].Projection;
            ref var origin = ref cameraOrigins[i];
            origin = cameras[i].Position;
            modelScales[i] = ComputeScale(cameras[i], character);
            aspectRatios[i] = cameras[i].AspectRatio;
        }

        cameraMatrixParameter.SetValue(cameraMatrices);
        cameraOriginParameter.SetValue(cameraOrigins);
        cameraModelScaleParameter.SetValue(modelScales);
        cameraAspectRatioParameter.SetValue(aspectRatios);
    }

    /// <summary>
    /// Example: Height 1.8 gives modelScale 1.35, and with UnitHeightAtUnitDistance 1.2 the scale
    /// is 1.125. A zero unit height yields infinity rather than an exception.
    /// </summary>
    public static float ComputeScale(Camera camera, Character3D character)
    {
        // The model is designed for a 75% height body.
        var modelScale = character.Height * 0.75f;

        // The expected body size in the format at unit distance.
        var unitHeightAtUnitDepth = camera.UnitHeightAtUnitDistance;

        var scale =
            modelScale /
                unitHeightAtUnitDepth;

        return scale;
    }

    private float ComputeCharacterDepth(int boneIndex)
    {
        return ToNormalized(boneIndex, character.Bones.Count);
    }
    
    public Texture2D RenderTexture(Texture2D texture, int index)
    {
        mapToRasterizeParameter.SetValue(texture);

        Rectangle region = new Rectangle(0, 0, cameras.Count, height);

        // Alpha blending is disabled so output overwrites the target. This is device state and
        // stays off for later drawing.
        device.RenderState.AlphaBlendEnable = false;

        // The same full rectangle is used as source and destination region.
        return ProcessRegion(cameras.Count, height, region, region);
    }
}
