/*
 * Drives a GPU pass that turns encoded pose textures into skinning data, and offers a CPU path
 * that converts posed bone matrices into dual quaternions. Both rely on inverse bind matrices
 * built from the character's bind pose: UpdateBindMatrices computes them in the constructor and
 * uploads them as a texture the effect samples. DrawPose feeds the encoder's textures to the
 * effect and writes a second output to PoseRenderTarget, one row per pose and one texel per bone.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Renders encoded poses into a render target and converts bone transforms
/// relative to the bind pose into dual quaternions
/// </summary>
public sealed class SkinPoseRenderTarget : PostProcessEffect
{
    /// <summary>
    /// Maximum number of poses per batch, the height of both render targets and the frame count
    /// ComputeDualQuaternions allocates for.
    /// </summary>
    int numPoses;
    telriNor.CharacterAnimation.Character3D character;

    /// <summary>
    /// CPU copy of each bone's inverse bind matrix; matrices holds the same values flattened to
    /// four rows per bone for upload.
    /// </summary>
    Matrix[] inverseBindMatrices;
    Vector4[] matrices;
    Texture2D inverseBindTexture;

    EffectParameter translationTextureParam;
    EffectParameter poseTargetParam;
    EffectParameter rotationTargetParam;
    EffectParameter translationTargetParam;
    EffectParameter weightTargetParam;

    public readonly RenderTarget2D PoseRenderTarget;

    /// <summary>
    /// The base effect target and PoseRenderTarget share the same bones-by-poses size; the inverse
    /// bind texture is a single row of four texels per bone.
    /// </summary>
    public SkinPoseRenderTarget(GraphicsDevice device, telriNor.CharacterAnimation.Character3D c, int numPoses)
        : base(device, StringLookup.LoadString(-1634253299), SurfaceFormat.Vector4, c.Bones.Count, numPoses)
    {
        this.numPoses = numPoses;
        character = c;
        PoseRenderTarget = new RenderTarget2D(device, c.Bones.Count, numPoses, 1,
            SurfaceFormat.Vector4, MultiSampleType.None, 0,
            RenderTargetUsage.PreserveContents);

        inverseBindMatrices = new Matrix[c.Bones.Count];
        matrices = new Vector4[c.Bones.Count * 4];
        inverseBindTexture = new Texture2D(device, c.Bones.Count * 4, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        UpdateBindMatrices();

        // The inverse bind texture is bound once here; UpdateBindMatrices rewrites its contents,
        // so the binding stays valid when the bind pose changes.
        effect.Parameters[StringLookup.LoadString(-1634253201)].SetValue(inverseBindTexture);
        translationTextureParam = effect.Parameters[StringLookup.LoadString(-1634252973)];
        poseTargetParam = effect.Parameters[StringLookup.LoadString(-1634253245)];
        rotationTargetParam = effect.Parameters[StringLookup.LoadString(-1634253148)];
        translationTargetParam = effect.Parameters[StringLookup.LoadString(-1634253127)];
        weightTargetParam = effect.Parameters[StringLookup.LoadString(-1634253158)];
    }

    public void UpdateBindMatrices()
    {
        // Parents come before children in the bone list, so bindTransforms[idx] is already absolute when a
        // child is multiplied by it.
        Matrix[] bindTransforms = new Matrix[character.Bones.Count];
        for (int i = 0; i < character.Bones.Count; i++)
        {
            bindTransforms[i] = Matrix.CreateFromQuaternion(character.BindPose.Rotations[i]);
            // Each bind transform is the bind rotation with the bone's default offset as
            // translation; the root also gets the character's bind pose translation.
            bindTransforms[i].Translation = character.Bones[i].DefaultOffset;
            if (character.Bones[i].Parent == null)
            {
                bindTransforms[i].Translation += character.DefaultBindPoseTranslation;
            }
            else
            {
                int idx = character.Bones[i].Parent.Index;
                bindTransforms[i] *= bindTransforms[idx];
            }
            inverseBindMatrices[i] = Matrix.Invert(bindTransforms[i]);
            Matrix inverseBind = inverseBindMatrices[i];

            // Matrix i is stored as its four rows in texels 4i to 4i+3, e.g. bone 2 uses texels 8
            // to 11.
            matrices[i * 4] = new Vector4(inverseBind.M11, inverseBind.M12,
                inverseBind.M13, inverseBind.M14);
            matrices[i * 4 + 1] = new Vector4(inverseBind.M21, inverseBind.M22,
                inverseBind.M23, inverseBind.M24);
            matrices[i * 4 + 2] = new Vector4(inverseBind.M31, inverseBind.M32,
                inverseBind.M33, inverseBind.M34);
            matrices[i * 4 + 3] = new Vector4(inverseBind.M41, inverseBind.M42,
                inverseBind.M43, inverseBind.M44);
        }

        inverseBindTexture.SetData<Vector4>(matrices);
    }

    public void DrawPose(PoseTextureEncoder encoder, int poseCount)
    {
        device.RenderState.AlphaBlendEnable = false;

        BindTarget();
        // PoseRenderTarget is bound as the second render target beside the effect's own, and is
        // unbound at the end so later draws don't write to it.
        device.SetRenderTarget(1, PoseRenderTarget);

        translationTextureParam.SetValue(encoder.TranslationTexture);
        poseTargetParam.SetValue(encoder.GetTarget().GetTexture());
        rotationTargetParam.SetValue(encoder.RotationTarget.GetTexture());
        translationTargetParam.SetValue(encoder.TranslationTarget.GetTexture());
        weightTargetParam.SetValue(encoder.WeightTarget.GetTexture());

        Texture2D tex = encoder.GetTarget().GetTexture();
        // A full batch processes the whole source. Otherwise only the first poseCount rows, one per pose,
        // are drawn.
        if (poseCount == numPoses)
        {
            ProcessSource((TextureSurface)tex);
        }
        else
        {
            Rectangle location = new Rectangle(0, 0, character.Bones.Count, poseCount);
            ProcessSourceRegion((TextureSurface)tex, location, location);
        }

        RestoreTarget();

        device.SetRenderTarget(1, null);
    }

    /// <summary>
    /// Returns two flat arrays, real parts then dual parts, where bone j of frame i sits at index
    /// bones × i + j; data must not hold more than numPoses frames.
    /// </summary>
    public Quaternion[][] ComputeDualQuaternions(AnimationFrame[] data)
    {
        Quaternion[] realParts = new Quaternion[character.Bones.Count * numPoses];
        Quaternion[] dualParts = new Quaternion[character.Bones.Count * numPoses];

        Quaternion[][] result = new Quaternion[2][];
        result[0] = realParts;
        result[1] = dualParts;

        for (int i = 0; i < data.Length; i++)
        {
            Matrix[] absolutePose = character.ToAbsolutePose(data[i].pose);

            for (int j = 0; j < absolutePose.Length; j++)
            {
                // Inverse bind first, then the posed absolute matrix, so the result maps a
                // bind-space vertex to its posed position.
                Matrix m = inverseBindMatrices[j] * absolutePose[j];

                Quaternion[] temp = ToDualQuaternion(m);

                result[0][character.Bones.Count * i + j] = temp[0];
                result[1][character.Bones.Count * i + j] = temp[1];
            }

        }
        return result;
    }

/// <summary>
/// Converts a rigid transform to a dual quaternion; any scale in the matrix is discarded by the
/// decomposition.
/// </summary>
public static Quaternion[] ToDualQuaternion(Matrix mat)
{
	// decompose origins transform to r and q
    Vector3 t = mat.Translation;
    Quaternion[] q = new Quaternion[2];
    Vector3 scale;
    Quaternion orient;
    bool decomposed = mat.Decompose(out scale, out orient, out t);

    // quat should be normalized already but do just incase
    orient.Normalize();

    NumericChecks.IsQuaternionNaN(orient);
    NumericChecks.IsVectorNaN(t);

    q[0].X = orient.X;
    q[0].Y = orient.Y;
    q[0].Z = orient.Z;
    q[0].W = orient.W;

	// The dual part is half the product of the translation, as a pure quaternion, with the
	// rotation; e.g. identity rotation and translation (2,0,0) give dual part (1,0,0,0).
	q[1].X =  0.5f* ( t.X*orient.W + t.Y*orient.Z - t.Z*orient.Y);
	q[1].Y =  0.5f* (-t.X*orient.Z + t.Y*orient.W + t.Z*orient.X);
	q[1].Z =  0.5f* ( t.X*orient.Y - t.Y*orient.X + t.Z*orient.W);
	q[1].W = -0.5f* ( t.X*orient.X + t.Y*orient.Y + t.Z*orient.Z);
    
    return q;
}

    public void ProcessFrames(AnimationFrame[] data)
    {
    }
}
