/*
 * Draws a bone's joint-limit cone and its local X, Y and Z axes. CreateVertices builds the cone as
 * a triangle fan whose rim follows the limit's maximum swing, and Initialize builds one arrow
 * primitive that is reused for all three axes. Draw moves the mesh into the joint frame for the
 * duration of the call, renders the cone twice and the arrow three times, then restores the
 * transform.
 */
using telriNor;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class BoneAxisGizmo : ShadedMesh
{
    private Bone3D bone;
    private GradientPrimitive axisArrow;
	
    public BoneAxisGizmo(Bone3D b)
    {
        bone = b;
        cullMode = CullMode.None;
		IsVisible = false;
		lightingEnabled = true;
    }
	public override void Initialize(Scene scene)
    {
        base.Initialize(scene);

        axisArrow = new GradientPrimitive();
        axisArrow.Initialize(scene);
        float size = 0.2f;
		float y = 0.4f * size;
        float magnitude = GradientPrimitive.GetUpOffset().Length();
		float ymag = y/magnitude;
        // Scaling Y by 0.08 (0.4 × size 0.2) over the primitive's up-offset length gives an arrow
        // 0.08 long; the -90° Z rotation then turns its up direction onto +X.
        axisArrow.ApplyTransform(Matrix.CreateScale(1, ymag, 1) * Matrix.CreateRotationZ(-MathHelper.PiOver2));
        axisArrow.IsVisible = false;
        axisArrow.SetAlpha(1);
    }
	public override void Update(Scene scene)
    {
    }
	public override void UpdateTarget(Scene scene, Vector3 cameraPos)
    {
    }
	public override void Draw(Scene scene)
    {
		Matrix transform = GetTransform();
		// Cancels the bone's local transform out of the current transform, so the limit
		// orientation and offset below take its place.
		Matrix local = Matrix.Invert(bone.GetLocalTransform()) * transform;
		
        Matrix jmatrix = Matrix.CreateFromQuaternion(bone.Limit.Orientation);
        jmatrix.Translation = bone.Offset;
        SetTransform(jmatrix*local);
		
		// The cone is drawn twice with opposite culling: unlit orange for one winding and lit
		// yellow for the other, so its two sides look different.
		IsVisible = false;
		lightingEnabled = false;
		Tint = Color.Orange;
		cullMode = CullMode.CullClockwiseFace;
        base.Draw(scene);
		lightingEnabled = true;
		Tint = Color.Yellow;
        cullMode = CullMode.CullCounterClockwiseFace;
        base.Draw(scene);
		cullMode = CullMode.None;
		
		// x, y, z axis
        axisArrow.Tint = Color.Red;
        // GetTransform now returns the joint frame, so the arrows share the cone's placement; the
        // arrow points along X, and the extra rotations turn it onto Y and Z.
        axisArrow.SetTransform(GetTransform());
        axisArrow.Draw(scene);

        axisArrow.Tint = Color.Green;
        axisArrow.SetTransform(Matrix.CreateRotationZ(MathHelper.PiOver2) * GetTransform());
        axisArrow.Draw(scene);

        axisArrow.Tint = Color.Blue;
        axisArrow.SetTransform(Matrix.CreateRotationY(-MathHelper.PiOver2) * GetTransform());
        axisArrow.Draw(scene);
        // Restoring the saved transform keeps the joint offset from compounding on the next Draw.
        SetTransform(transform);
    }
	protected override SkinnedVertex2[] CreateVertices()
    {
        int resolution = 100;
        float r = 0.09f;
        SkinnedVertex2[] renderedMesh = new SkinnedVertex2[3 * resolution * 2];
        float dangle = MathHelper.TwoPi/resolution;
        float offset = 0.0f;
        // Each of the 100 slices is a triangle from the origin to two adjacent rim points, 0.09
        // times the limit's maximum swing at angles dangle·i and dangle·(i+1), where dangle =
        // 2π/100.
        for (int i = 0; i < resolution; i++)
        {                
            float angle1 = offset + dangle*i;
            float angle2 = offset + dangle*(i+1);
            renderedMesh[i*3].Position = new Vector3(0.0f);
            renderedMesh[i*3+1].Position = r * GetMaxSwingFromX(angle1);
            renderedMesh[i*3+2].Position = r * GetMaxSwingFromX(angle2);
        }
        return renderedMesh;
    }
	private Vector3 GetMaxSwingFromX(float angle)
    {
        return bone.Limit.GetMaxSwingFromX(angle);
    }
}
