/*
 * Limits a joint's swing to an elliptical cone and its twist to a range. Bone directions are
 * measured in the limit's frame, where X is the rest direction. OnChanged turns the two swing
 * sizes, held as sines, into an ellipse in the Y/Z plane, described by its foci and the sum of
 * distances to them. GetCostOfSwing tests a bone against that sum, and DoSwing pulls an outside
 * bone back onto the ellipse. Clamp acts only when GetCostOfRotation reports a positive cost; it
 * then clamps swing and twist separately and recombines them.
 */
using System;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

public sealed class EllipticalJointLimit : JointLimit3D
{
	private Vector2 firstFocus;
	private Vector2 secondFocus;
	private float width;
	private float depth;
	private float normalHypo;
	private float centerFocal;

	private static readonly float angleEpsilon = MathHelper.ToRadians(1f);

	protected override void OnChanged()
	{
		base.OnChanged();
		this.firstFocus = Vector2.Zero;
		this.secondFocus = Vector2.Zero;
		if (this.swing2SizeSin >= this.swing1SizeSin)
		{
			this.width = this.swing2SizeSin;
			this.depth = this.swing1SizeSin;
			this.centerFocal = (float)Math.Sqrt(this.width * this.width - this.depth * this.depth);
			this.firstFocus.X = this.centerFocal;
			this.secondFocus.X = -this.centerFocal;
			this.normalHypo = this.width * 2f;
			return;
		}
		this.width = this.swing1SizeSin;
		this.depth = this.swing2SizeSin;
		this.centerFocal = (float)Math.Sqrt(this.width * this.width - this.depth * this.depth);
		this.firstFocus.Y = this.centerFocal;
		this.secondFocus.Y = -this.centerFocal;
		this.normalHypo = this.width * 2f;
	}

	public override Vector3 GetMaxSwingFromX(float x)
	{
		Vector3 vector;
		vector = default(Vector3);
		vector.X = 0f;
		// Takes a point on the parametric ellipse: x = 0 gives the full swing2 extent along Y and
		// x = π/2 the full swing1 extent along Z. The point's length is the sine of the swing
		// angle, and X is set to the matching cosine.
		vector.Y = this.swing2SizeSin * (float)Math.Cos((double)x);
		vector.Z = this.swing1SizeSin * (float)Math.Sin((double)x);
		float y = vector.Length();
		float num = (float)Math.Asin((double)y);
		vector.X = (float)Math.Cos((double)num);
		vector.Normalize();
		return vector;
	}

	public override Quaternion Clamp(Quaternion value)
	{
		if (this.GetCostOfRotation(value) > 0.0)
		{
			SwingTwist swingTwist = this.GetSwingTwist(value);
			Quaternion quaternion = this.DoSwing(value);
			float num = this.ClampRadians(swingTwist.Twist, this.twistSizeInRadians);
			Vector3 vector = Vector3.Transform(this.boneDirection, quaternion);
			vector.Normalize();
			// The clamped twist plus defaultTwist is applied about the clamped bone direction. It
			// is then composed with the swing that carries limitDirection onto that direction.
			Quaternion quaternion2 = Quaternion.CreateFromAxisAngle(vector, num + this.defaultTwist);
			quaternion2.Normalize();
			Quaternion quaternion3 = VectorMath.RotationBetween(this.limitDirection, vector);
			value = quaternion2 * (quaternion3 * this.orientation * Quaternion.Inverse(this.boneOrientation));
		}
		return value;
	}

	private Quaternion DoSwing(Quaternion rotationIn)
	{
		Quaternion quaternion = this.orientationInverse * rotationIn;
		Vector3 vector = Vector3.Transform(this.boneDirection, quaternion);
		vector.Normalize();
		Vector3 vector2 = this.DoSwing(vector);
		Vector3 vector3 = Vector3.Transform(vector2, this.orientation);
		return VectorMath.RotationBetween(this.boneDirection, vector3);
	}

	private Vector3 DoSwing(Vector3 boneIn)
	{
		if (this.Swing1SizeInDegrees >= 180f && this.Swing2SizeInDegrees >= 180f)
		{
			return boneIn;
		}
		Vector2 vector = new Vector2(boneIn.Y, boneIn.Z);
		Vector2 vector2 = vector - this.firstFocus;
		float num = vector2.Length();
		float num2 = (vector - this.secondFocus).Length();
		// num3 is the point's focal-distance sum, which exceeds 2a only when the point lies
		// outside the limit ellipse. num5 and num6 are the semi-axes of the ellipse that has the
		// same foci and passes through the point, so dividing by num4 and num7 scales the point
		// back onto the limit ellipse. Example with a = 0.5 and b = 0.3: point (0.6, 0) gives a
		// sum of 1.2 and num4 = 1.2, and lands at (0.5, 0).
		float num3 = num + num2;
		float num4 = num3 / this.normalHypo;
		float num5 = 0.5f * num3;
		float y = this.centerFocal;
		float num6 = (float)Math.Sqrt((double)(num5 * num5 - y * y));
		float num7 = num6 / this.depth;
		Vector2 vector3;
		if (this.swing2SizeSin > this.swing1SizeSin)
		{
			vector3.X = vector.X / num4;
			vector3.Y = vector.Y / num7;
		}
		else
		{
			vector3.Y = vector.Y / num4;
			vector3.X = vector.X / num7;
		}
		// Subtracting AngleEpsilonInRadians from the sine places the result slightly inside the
		// boundary.
		float y2 = vector3.Length() - JointLimit3D.AngleEpsilonInRadians;
		float num8 = (float)Math.Asin((double)y2);
		Vector3 vector4 = new Vector3((float)Math.Cos((double)num8), vector3.X, vector3.Y);
		vector4.Normalize();
		VectorMath.AngleBetween3D(Vector3.UnitX, boneIn);
		// A bone pointing backward (negative X) is replaced even when its Y/Z projection falls
		// inside the ellipse.
		if (boneIn.X < 0f || num3 > this.normalHypo)
		{
			return vector4;
		}
		return boneIn;
	}

	public override double GetCostOfRotation(Quaternion rotationIn)
	{
		// The cost is zero when every limit is 180° or more. Otherwise the swing and twist costs
		// are summed, each only when its own limit is below 180°.
		if (this.Swing1SizeInDegrees < 180.0 || this.Swing2SizeInDegrees < 180.0 || this.TwistSizeInDegrees < 180.0)
		{
			Quaternion quaternion = this.orientationInverse * rotationIn;
			Vector3 vector = Vector3.Transform(this.boneDirection, quaternion);
			double num = 0.0;
			if (this.Swing1SizeInDegrees < 180.0 || this.Swing2SizeInDegrees < 180.0)
			{
				num += this.GetCostOfSwing(vector);
			}
			if (this.TwistSizeInDegrees < 180.0)
			{
				VectorMath.RotationBetween(Vector3.UnitX, vector);
				float x = this.GetTwist(rotationIn);
				num += this.GetCostOfRotation((double)x, (double)this.twistSizeInRadians);
			}
			return num;
		}
		return 0.0;
	}

	private double GetCostOfSwing(Vector3 boneIn)
	{
		Vector2 vector = new Vector2(boneIn.Y, boneIn.Z);
		Vector2 vector2 = vector - this.firstFocus;
		float num = vector2.Length();
		float num2 = (vector - this.secondFocus).Length();
		float num3 = num + num2;
		// angleEpsilon, one degree in radians (about 0.0175), is added to 2a as a tolerance. Bones
		// outside that boundary or pointing backward cost their angle from the rest direction.
		if (boneIn.X >= 0f && num3 < this.normalHypo + angleEpsilon)
		{
			return 0.0;
		}
		return VectorMath.AngleBetween3D(Vector3.UnitX, boneIn);
	}
	
	private float GetTwist(Quaternion value, Quaternion zeroTwist)
	{
		// Removes the zero-twist rotation, then measures how far the bone's Y reference has turned
		// about boneDirection, relative to defaultTwist.
		Quaternion quaternion = Quaternion.Inverse(zeroTwist) * value;
		Vector3 vector = Vector3.Transform(this.boneDirectionY, quaternion);
		float num = VectorMath.SignedAngleAroundAxis(Vector3.UnitY, vector, this.boneDirection);
		return num - this.defaultTwist;
	}
}
