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
    int numPoses;
    telriNor.CharacterAnimation.Character3D character;

    Matrix[] absoluteBones;
    Vector4[] matrices;
    Texture2D posDataTex;

    EffectParameter posPoseParam;
    EffectParameter posPerParam;
    EffectParameter colPerTexParam;
    EffectParameter colPreTexParam;
    EffectParameter colPostTexParam;

    public readonly RenderTarget2D PoseRenderTarget;

    public SkinPoseRenderTarget(GraphicsDevice device, telriNor.CharacterAnimation.Character3D c, int numPoses)
        : base(device, StringLookup.LoadString(-1634253299), SurfaceFormat.Vector4, c.Bones.Count, numPoses)
    {
        this.numPoses = numPoses;
        character = c;
        // One texel per bone per pose: width is the bone count, height is the pose count.
        PoseRenderTarget = new RenderTarget2D(device, c.Bones.Count, numPoses, 1,
            SurfaceFormat.Vector4, MultiSampleType.None, 0,
            RenderTargetUsage.PreserveContents);

        absoluteBones = new Matrix[c.Bones.Count];
        // Four texels per bone hold one inverse bind matrix, one row each.
        matrices = new Vector4[c.Bones.Count * 4];
        posDataTex = new Texture2D(device, c.Bones.Count * 4, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        UpdateBindMatrices();

        effect.Parameters[StringLookup.LoadString(-1634253201)].SetValue(posDataTex);
        posPoseParam = effect.Parameters[StringLookup.LoadString(-1634252973)];
        posPerParam = effect.Parameters[StringLookup.LoadString(-1634253245)];
        colPerTexParam = effect.Parameters[StringLookup.LoadString(-1634253148)];
        colPreTexParam = effect.Parameters[StringLookup.LoadString(-1634253127)];
        colPostTexParam = effect.Parameters[StringLookup.LoadString(-1634253158)];
    }

    public void UpdateBindMatrices()
    {
        // Parents come before children in the bone list, so ddd[idx] is already absolute when a
        // child is multiplied by it.
        Matrix[] ddd = new Matrix[character.Bones.Count];
        for (int i = 0; i < character.Bones.Count; i++)
        {
            ddd[i] = Matrix.CreateFromQuaternion(character.BindPose.Rotations[i]);
            ddd[i].Translation = character.Bones[i].DefaultOffset;
            if (character.Bones[i].Parent == null)
            {
                ddd[i].Translation += character.DefaultBindPoseTranslation;
            }
            else
            {
                int idx = character.Bones[i].Parent.Index;
                ddd[i] *= ddd[idx];
            }
            // Inverse bind matrices. Call this again whenever the bind pose or offsets change.
            absoluteBones[i] = Matrix.Invert(ddd[i]);
            Matrix zzz = absoluteBones[i];

            matrices[i * 4] = new Vector4(zzz.M11, zzz.M12,
                zzz.M13, zzz.M14);
            matrices[i * 4 + 1] = new Vector4(zzz.M21, zzz.M22,
                zzz.M23, zzz.M24);
            matrices[i * 4 + 2] = new Vector4(zzz.M31, zzz.M32,
                zzz.M33, zzz.M34);
            matrices[i * 4 + 3] = new Vector4(zzz.M41, zzz.M42,
                zzz.M43, zzz.M44);
        }

        posDataTex.SetData<Vector4>(matrices);
    }

    public void DrawPose(PoseTextureEncoder encoder, int s)
    {
        device.RenderState.AlphaBlendEnable = false;

        BindTarget();
        device.SetRenderTarget(1, PoseRenderTarget);

        posPoseParam.SetValue(encoder.TranslationTexture);
        posPerParam.SetValue(encoder.GetTarget().GetTexture());
        colPerTexParam.SetValue(encoder.RotationTarget.GetTexture());
        colPreTexParam.SetValue(encoder.TranslationTarget.GetTexture());
        colPostTexParam.SetValue(encoder.WeightTarget.GetTexture());

        Texture2D tex = encoder.GetTarget().GetTexture();
        // A full batch processes the whole source. Otherwise only the first s rows, one per pose,
        // are drawn.
        if (s == numPoses)
        {
            ProcessSource((TextureSurface)tex);
        }
        else
        {
            Rectangle location = new Rectangle(0, 0, character.Bones.Count, s);
            ProcessSourceRegion((TextureSurface)tex, location, location);
        }

        RestoreTarget();

        device.SetRenderTarget(1, null);
    }

    public Quaternion[][] ComputeDualQuaternions(AnimationFrame[] data)
    {
        // Results are flattened as pose * boneCount + bone. data must not hold more than numPoses
        // frames.
        Quaternion[] ansImp = new Quaternion[character.Bones.Count * numPoses];
        Quaternion[] ans = new Quaternion[character.Bones.Count * numPoses];

        Quaternion[][] bothAns = new Quaternion[2][];
        bothAns[0] = ansImp;
        bothAns[1] = ans;

        for (int i = 0; i < data.Length; i++)
        {
            Matrix[] abs = character.ToAbsolutePose(data[i].pose);

            for (int j = 0; j < abs.Length; j++)
            {
                // Maps from bind space to the posed space for this bone.
                Matrix m = absoluteBones[j] * abs[j];

                Quaternion[] temp = ToDualQuaternion(m);

                bothAns[0][character.Bones.Count * i + j] = temp[0];
                bothAns[1][character.Bones.Count * i + j] = temp[1];
            }

        }
        return bothAns;
    }

/// <summary>
/// Returns the real part (rotation) and the dual part 0.5*t*r. Scale is dropped. Example: identity
/// rotation with t=(2,0,0) gives a dual part of (1,0,0,0).
/// </summary>
public static Quaternion[] ToDualQuaternion(Matrix mat)
{
	// decompose origins transform to r and q
    Vector3 t = mat.Translation;
    Quaternion[] q = new Quaternion[2];
    Vector3 scale;
    Quaternion orient;
    bool mirrored = mat.Decompose(out scale, out orient, out t);

    // quat should be normalized already but do just incase
    orient.Normalize();

    NumericChecks.IsQuaternionNaN(orient);
    NumericChecks.IsVectorNaN(t);

    q[0].X = orient.X;
    q[0].Y = orient.Y;
    q[0].Z = orient.Z;
    q[0].W = orient.W;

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
