/*
 * Draws one bone as a gradient primitive stretched from the bone's origin along its offset, and
 * gives the same transform to hit testing. Initialize creates the primitive, so it has to run
 * before Draw or Update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;

internal sealed class BoneAxisVisual : SceneComponent
{
    private GradientPrimitive primitive;
    private Bone3D bone;
    private bool isShown = true;
    public Color PrimaryColor = Color.YellowGreen;
    public Color SecondaryColor = Color.BlueViolet;

    public BoneAxisVisual(Bone3D bone)
    {
        this.bone = bone;
        // The character's footsteps bone is never drawn or hit-tested, because the flag is only
        // ever set here, at construction.
        if (bone == bone.Character.Footsteps)
        {
            isShown = false;
        }
    }

    public override void Initialize(Scene scene)
    {
        primitive = new GradientPrimitive(PrimaryColor, SecondaryColor);
        primitive.Initialize(scene);
    }

    private Matrix GetBoneTransform()
    {
        Vector3 offset = bone.Offset;
        Vector3 up = GradientPrimitive.GetUpOffset();
        // The primitive's up direction is turned onto the bone offset, and Y is scaled by the
        // ratio of the two lengths; an offset twice as long as the up offset gives a Y scale of 2.
        // The scale comes first, so it stretches along the primitive's own axis before the
        // rotation.
        Matrix rotation = VectorMath.RotationMatrixBetween(up, offset);
        float length = offset.Length() / up.Length();
        Matrix scale = Matrix.CreateScale(1f, length, 1f);
        return scale * rotation;
    }

    public override void Draw(Scene scene)
    {
        if (isShown)
        {
            primitive.IsVisible = IsVisible;
            primitive.Tint = Tint;
            primitive.SetAlpha(GetAlpha());
            // The bone-local transform goes first, so the component transform places a primitive
            // that is already aligned.
            primitive.SetTransform(GetBoneTransform() * GetTransform());
            primitive.Draw(scene);
        }
    }

    public override void UpdateTarget(Scene scene, Vector3 target)
    {
        if (isShown)
        {
            primitive.SetTransform(GetBoneTransform() * GetTransform());
            primitive.UpdateTarget(scene, target);
        }
    }

    public override void Update(Scene scene)
    {
        // The target returned when registering for hit testing is forwarded through UpdateTarget,
        // which reuses the bone transform.
        UpdateTarget(scene, scene.RegisterForHitTest(this));
    }
}
