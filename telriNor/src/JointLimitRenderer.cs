/*
 * Draws a bone's joint limit as a flat fan of triangles whose angular span comes from the limit's
 * twist size, plus a separate indicator primitive that turns with the bone's current twist. Each
 * Draw rebuilds both world transforms from the bone's limit orientation, rest direction, local
 * rotation and offset. It then restores the mesh's own transform, so later GetTransform calls see
 * the unmodified value.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


public  sealed class JointLimitRenderer : ShadedMesh
{
	private telriNor.CharacterAnimation.Bone3D bone;

	private GradientPrimitive twistIndicator;

	public JointLimitRenderer( telriNor.CharacterAnimation.Bone3D bone )
	{
		this.bone = bone;
		// The fan is one flat surface, so with culling off it shows from either side.
		cullMode = CullMode.None;
		IsVisible = false;
		lightingEnabled = true;
		twistIndicator = new  GradientPrimitive();
	}

	public override void Initialize( telriNor.SceneGraph.Scene scene )
	{
		twistIndicator.Initialize( scene );
		float length = 10f;
		// Rotates the indicator 45 degrees about Y, then scales Y by -10, flipping and stretching
		// it, and lifts it by ten times the Y of GradientPrimitive.GetUpOffset().
		Matrix transform = Matrix.CreateRotationY( MathHelper.PiOver4 ) * Matrix.CreateScale( 1f, -length, 1f );
		transform.Translation = new  Vector3( 0f, length * GradientPrimitive.GetUpOffset().Y, 0f );
		twistIndicator.ApplyTransform( transform );
		twistIndicator.IsVisible = false;
		twistIndicator.Tint = Color.Coral;
		base.Initialize( scene );
	}

	public override void Update( telriNor.SceneGraph.Scene scene )
	{
	}

	public override void UpdateTarget( telriNor.SceneGraph.Scene scene, Vector3 target )
	{
	}

	public override void Draw( telriNor.SceneGraph.Scene scene )
	{
		Matrix original = GetTransform();
		// Strips the bone's own local transform from the current one: in XNA's row-vector order,
		// original is local times parent, so Invert(local) times original leaves the parent.
		Matrix parentTransform = Matrix.Invert( bone.GetLocalTransform() ) * original;
		Vector3 direction = Vector3.Transform( bone.Limit.BoneDirection, bone.LocalRotation );
		Matrix alignment = VectorMath.RotationMatrixBetween( bone.Limit.LimitDirection, direction );
		SetTransform( Matrix.CreateFromQuaternion( bone.Limit.Orientation ) * alignment * Matrix.CreateTranslation( bone.Offset ) * parentTransform );
		Tint = Color.Turquoise;
		IsVisible = false;
		base.Draw( scene );
		Vector3 axis = direction;
		axis.Normalize();
		float twist = bone.SwingTwist.Twist;
		Quaternion twistRotation = Quaternion.CreateFromAxisAngle( axis, twist );
		twistRotation.Normalize();
		twistIndicator.SetTransform( Matrix.CreateFromQuaternion( bone.Limit.Orientation ) * alignment * Matrix.CreateFromQuaternion( twistRotation ) * Matrix.CreateTranslation( bone.Offset ) * parentTransform );
		twistIndicator.Draw( scene );
		// Needed because the next Draw derives parentTransform from GetTransform again.
		SetTransform( original );
	}

	protected override SkinnedVertex2[] CreateVertices()
	{
		// Two halves of 100 segments span minus to plus TwistSizeInDegrees; e.g. 90 degrees gives
		// 0.9 degree steps from -90 to +90, each triangle a centre vertex at the origin and two
		// rim points of radius 0.1 in the Y-Z plane.
		int segments = 100;
		float radius = 0.1f;
		SkinnedVertex2[] vertices = new SkinnedVertex2[ 3 * segments * 2 ];
		float stepDegrees = bone.Limit.TwistSizeInDegrees / (float)segments;
		int i = 0;
		while ( i < ( 2 * segments ) )
		{
			int step = i - segments;
			float startAngle = MathHelper.ToRadians( (float)step * stepDegrees );
			float endAngle = MathHelper.ToRadians( (float)( step + 1 ) * stepDegrees );
			vertices[ i * 3 ].Position = new  Vector3( 0f );
			vertices[ i * 3 + 1 ].Position.Y = radius * (float)Math.Cos( (double)startAngle );
			vertices[ i * 3 + 1 ].Position.Z = radius * (float)Math.Sin( (double)startAngle );
			vertices[ i * 3 + 2 ].Position.Y = radius * (float)Math.Cos( (double)endAngle );
			vertices[ i * 3 + 2 ].Position.Z = radius * (float)Math.Sin( (double)endAngle );
			i++;
		}
		return vertices;
	}
}
