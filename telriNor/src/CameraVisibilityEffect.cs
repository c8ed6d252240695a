/*
 * Drives a shader that turns two input textures into a single-column float target of rowCount
 * rows, using per-camera positions, scales and weights. The constructor caches the effect's
 * parameters and techniques and reads the shader's camera capacity. It also uploads the camera
 * count, row count, sample count and the middle spine's normalized bone index. UploadCameraWeights
 * fills the camera arrays for a pose. RenderWeights draws, optionally cutting the weights down to
 * the current camera, and RenderWithTechnique runs the same draw under the alternate technique.
 * GetWeight works out one camera's weight on the CPU from the same arrays.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.Optics;

public sealed class CameraVisibilityEffect : PostProcessEffect
{
    private readonly double resolution;

    private readonly int sampleCount;

    /// <summary>
    /// Read from the shader, this sizes all three camera arrays. UploadCameraWeights writes one
    /// slot per model camera, so the camera count must not exceed it or the write goes out of
    /// range.
    /// </summary>
    private readonly int maxCameras;

    private readonly CharacterModel model;

    private readonly Character3D character;

    private readonly Bone3D spineBone;

    private readonly int rowCount;

    private readonly List<Camera> cameras;

    private readonly float spineCoordinate;

    private readonly EffectParameter cameraPositionsParameter;

    private readonly EffectParameter cameraScalesParameter;

    private readonly EffectParameter cameraWeightsParameter;

    private readonly EffectParameter boneCoordinateParameter;

    private readonly EffectParameter firstTextureParameter;

    private readonly EffectParameter secondTextureParameter;

    private readonly EffectTechnique defaultTechnique;

    private readonly EffectTechnique alternateTechnique;

    private readonly Vector3[] cameraPositions;

    private readonly float[] cameraScales;

    private float[] cameraWeights;

    /// <summary>
    /// When false, RenderWeights overwrites the uploaded weights so that only the model's current
    /// camera keeps a nonzero weight.
    /// </summary>
    public bool useAllCameras = true;

    public CameraVisibilityEffect(string effectName, CharacterModel model, int rowCount, int resolution, int sampleCount)
        : base(model.GraphicsDevice, effectName, SurfaceFormat.Single, 1, rowCount)
    {
        this.model = model;
        character = model.Character3D;
        spineBone = character.MiddleSpine;
        this.rowCount = rowCount;
        this.resolution = resolution;
        this.sampleCount = sampleCount;
        cameras = model.Cameras;
        defaultTechnique = effect.CurrentTechnique;
        alternateTechnique = effect.Techniques[StringLookup.LoadString(-1634222976)];
        maxCameras = effect.Parameters[StringLookup.LoadString(-1634229597)].GetValueInt32();
        effect.Parameters[StringLookup.LoadString(-1634229618)].SetValue(cameras.Count);
        effect.Parameters[StringLookup.LoadString(-1634222947)].SetValue(rowCount);
        effect.Parameters[StringLookup.LoadString(-1634222859)].SetValue(sampleCount);
        cameraPositionsParameter = effect.Parameters[StringLookup.LoadString(-1634229560)];
        cameraScalesParameter = effect.Parameters[StringLookup.LoadString(-1634226749)];
        cameraWeightsParameter = effect.Parameters[StringLookup.LoadString(-1634222907)];
        boneCoordinateParameter = effect.Parameters[StringLookup.LoadString(-1634226702)];
        firstTextureParameter = effect.Parameters[StringLookup.LoadString(-1634226910)];
        secondTextureParameter = effect.Parameters[StringLookup.LoadString(-1634222895)];
        // The bone index is normalized by the bone count. It is uploaded once here and not changed
        // elsewhere in this class.
        spineCoordinate = GetBoneCoordinate(spineBone.Index);
        boneCoordinateParameter.SetValue(spineCoordinate);
        cameraPositions = new Vector3[maxCameras];
        cameraScales = new float[maxCameras];
        cameraWeights = new float[maxCameras];
    }

    public void UploadCameraWeights(Pose3D pose)
    {
        float[] baseWeights = FrameItem.ComputeCameraWeights(pose.Translation, model);
        // Slots beyond the real cameras are padded with camera 0's position, scale 1 and weight 0,
        // so no values from an earlier pose remain in the fixed-size arrays.
        for (int i = 0; i < maxCameras; i++)
        {
            cameraPositions[i] = model.Cameras[0].Position;
            cameraScales[i] = 1f;
            cameraWeights[i] = 0f;
        }
        for (int j = 0; j < model.Cameras.Count; j++)
        {
            cameraPositions[j] = model.Cameras[j].Position;
            cameraScales[j] = ShadowPass.ComputeScale(model.Cameras[j], character);
            // The weight is divided by aspect × resolution². For aspect 1.5 and resolution 64 that
            // is 1/(1.5 × 4096) ≈ 1.63e-4, which then multiplies the pose-based base weight.
            double num = 1.0 / (model.Cameras[j].AspectRatio * resolution * resolution);
            cameraWeights[j] = (float)((double)baseWeights[j] * num);
        }
        cameraPositionsParameter.SetValue(cameraPositions);
        cameraScalesParameter.SetValue(cameraScales);
        cameraWeightsParameter.SetValue(cameraWeights);
    }

    private float GetBoneCoordinate(int boneIndex)
    {
        return PostProcessEffect.ToNormalized(boneIndex, character.Bones.Count);
    }

    public Texture2D RenderWeights(Texture2D first, Texture2D second)
    {
        // A row count that is not a multiple of 4 throws NotImplementedException before anything
        // is drawn.
        if (rowCount % 4 != 0)
        {
            throw new NotImplementedException();
        }
        if (!useAllCameras)
        {
            // Every slot is cleared, then the current camera gets the aspect and resolution factor
            // alone, without the pose-based base weight. This overwrites the shared array, so
            // GetWeight reads these values until the next UploadCameraWeights.
            for (int i = 0; i < maxCameras; i++)
            {
                cameraWeights[i] = 0f;
            }
            int currentCameraIndex = model.CurrentCameraIndex;
            double num = 1.0 / (model.Cameras[currentCameraIndex].AspectRatio * resolution * resolution);
            cameraWeights[currentCameraIndex] = (float)num;
            cameraWeightsParameter.SetValue(cameraWeights);
        }
        firstTextureParameter.SetValue(first);
        secondTextureParameter.SetValue(second);
        Rectangle rectangle = new Rectangle(0, 0, 1, rowCount);
        // With blending off, the pass's output replaces the target's contents.
        device.RenderState.AlphaBlendEnable = false;
        // The source and target regions are both the same 1 × rowCount rectangle.
        return ProcessRegion(rectangle.Width, rectangle.Height, rectangle, rectangle);
    }

    public Texture2D RenderWithTechnique(Texture2D first, Texture2D second)
    {
        if (alternateTechnique == null)
        {
            throw new NotImplementedException();
        }
        // The technique is swapped for this one draw. The default is put back only after
        // RenderWeights returns.
        effect.CurrentTechnique = alternateTechnique;
        Texture2D result = RenderWeights(first, second);
        effect.CurrentTechnique = defaultTechnique;
        return result;
    }

    public float GetWeight(AnimationFrame frame, int cameraIndex)
    {
        // The spine's absolute translation for the frame's pose is the point measured against the
        // camera.
        Vector3 translation = spineBone.GetAbsoluteTransform(frame.pose).Translation;
        float distance = (model.Cameras[cameraIndex].Position - translation).Length();
        // The result is (scale/distance)² × weight. With scale 2 and distance 4 that is 0.25 times
        // the camera's stored weight.
        float scaleRatio = cameraScales[cameraIndex] / distance;
        return scaleRatio * scaleRatio * cameraWeights[cameraIndex];
    }
}
