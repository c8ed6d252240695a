/*
 * Computes capsule collisions on the GPU for a batch of animation frames. The constructor creates
 * the textures and passes, builds the collision matrix and uploads each capsule's end points and
 * radius. ComputeCollisions writes one texture row per frame, with three transform rows per
 * capsule, runs the transform pass over that texture, renders the projection pass against the
 * collision matrix, and then lets ApplyCorrections fill the result. Both upload loops number
 * capsules by walking the bones and then each bone's collision objects, so capsule indices line up
 * between the two.
 */
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Computes collisions of the character's capsules on the GPU, passing bone transforms in a texture.
/// </summary>
public sealed class CollisionTextureEffect : GpuCollisionSolver
{
    private EffectPass2 transformPass;
    private Vector4[] transformData;
    private Vector4[] capsuleData;
    private EffectParameter capsuleParameter;
    private string transformEffectName = StringLookup.LoadString(-1634237508);

    public CollisionTextureEffect(CharacterModel model)
    {
        Scene = model;
        Buffer = new double[1];
        CapsuleData = new Texture2D(model.GraphicsDevice, 102, 256, 1, TextureUsage.None, SurfaceFormat.Vector4);
        transformPass = new EffectPass2(model.GraphicsDevice, transformEffectName, SurfaceFormat.Vector4, 68, 256);
        Projection = new TiledRenderPass(model.GraphicsDevice, EffectName, SurfaceFormat.Single, 34, 256);
        CapsuleCount = 0;
        BuildCollisionMatrix();
        // Both arrays are sized from CapsuleCount as it stands after BuildCollisionMatrix, with
        // room for 256 frames of three rows per capsule, so a call with more than 256 frames would
        // run past transformData.
        transformData = new Vector4[CapsuleCount * 3 * 256];
        capsuleData = new Vector4[CapsuleCount * 2];
        capsuleParameter = transformPass.GetEffect().Parameters[StringLookup.LoadString(-1634227176)];
        UploadCapsules();
    }

    /// <summary>
    /// Passes the end points and radii of all capsules to the effect.
    /// </summary>
    private void UploadCapsules()
    {
        int capsule = 0;
        for (int i = 0; i < Scene.Character3D.Bones.Count; i++)
        {
            Bone3D bone = Scene.Character3D.Bones[i];
            for (int j = 0; j < bone.CollisionObjects.Count; j++)
            {
                // Each capsule takes two consecutive entries, start point then end point, with the
                // radius in W of both.
                capsuleData[capsule * 2] = new Vector4(bone.CollisionObjects[j].StartPoint, bone.CollisionObjects[j].Radius);
                capsuleData[capsule * 2 + 1] = new Vector4(bone.CollisionObjects[j].EndPoint, bone.CollisionObjects[j].Radius);
                capsule++;
            }
        }
        capsuleParameter.SetValue(capsuleData);
    }

    /// <summary>
    /// Writes the first three columns of a matrix as three rows.
    /// </summary>
    private void WriteMatrixRows(ref Matrix matrix, Vector4[] target, int offset)
    {
        // Row k receives column k of the matrix, so the translation M41..M43 lands in W and the
        // fourth column is dropped; a pure translation (tx, ty, tz) gives rows (1,0,0,tx),
        // (0,1,0,ty), (0,0,1,tz).
        target[offset].X = matrix.M11;
        target[offset].Y = matrix.M21;
        target[offset].Z = matrix.M31;
        target[offset].W = matrix.M41;
        target[offset + 1].X = matrix.M12;
        target[offset + 1].Y = matrix.M22;
        target[offset + 1].Z = matrix.M32;
        target[offset + 1].W = matrix.M42;
        target[offset + 2].X = matrix.M13;
        target[offset + 2].Y = matrix.M23;
        target[offset + 2].Z = matrix.M33;
        target[offset + 2].W = matrix.M43;
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] result)
    {
        UploadPoseTransforms(frames);
        ApplyCorrections(result);
    }

    /// <summary>
    /// Uploads the capsule transforms of all frames and renders the collision pass.
    /// </summary>
    public void UploadPoseTransforms(AnimationFrame[] frames)
    {
        UploadCapsules();
        for (int frame = 0; frame < frames.Length; frame++)
        {
            int capsule = 0;
            for (int i = 0; i < Scene.Character3D.Bones.Count; i++)
            {
                Bone3D bone = Scene.Character3D.Bones[i];
                for (int j = 0; j < bone.CollisionObjects.Count; j++)
                {
                    // All capsules of one bone use that bone's cached matrix; with CapsuleCount 5,
                    // frame 2 and capsule 1, writing starts at 2*5*3 + 1*3 = 33.
                    WriteMatrixRows(ref frames[frame].matrixCache[bone.Index], transformData, frame * CapsuleCount * 3 + capsule * 3);
                    capsule++;
                }
            }
        }
        Rectangle region = new Rectangle(0, 0, CapsuleCount * 3, frames.Length);
        // Textures are unbound first so that CapsuleData is not set on the device while its data
        // is replaced.
        XnaBitmapConverter.UnbindAllTextures(Scene.GraphicsDevice);
        CapsuleData.SetData<Vector4>(0, region, transformData, 0, CapsuleCount * 3 * frames.Length, SetDataOptions.Discard);
        transformPass.Apply(CapsuleData);
        Projection.RenderWithTextures((TextureSurface)transformPass.GetTarget(), (TextureSurface)CollisionMatrix, CapsuleCount);
    }
}
