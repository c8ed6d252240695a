using System;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;
using telriNor.Optimization;
using Xunit;

public class MathTests
{
	static readonly float A = MathHelper.ToRadians(10), B = MathHelper.ToRadians(20), C = MathHelper.ToRadians(30);

	static Quaternion Rx(float angle) => Quaternion.CreateFromAxisAngle(Vector3.UnitX, angle);
	static Quaternion Ry(float angle) => Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle);
	static Quaternion Rz(float angle) => Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle);

	static void AssertSameRotation(Quaternion expected, Quaternion actual)
	{
		// q and -q give the same rotation, hence the absolute dot. For unit quaternions the dot is
		// the cosine of half the angle between them, so 0.99999 allows about 0.009 rad, roughly
		// half a degree.
		float dot = expected.X * actual.X + expected.Y * actual.Y + expected.Z * actual.Z + expected.W * actual.W;
		Assert.True(Math.Abs(dot) > 0.99999f, expected + " != " + actual);
	}

	static void AssertAngles(float rx, float ry, float rz, Angles angles)
	{
		Assert.Equal(rx, angles.RX, 4);
		Assert.Equal(ry, angles.RY, 4);
		Assert.Equal(rz, angles.RZ, 4);
	}

	[Fact]
	public void EulerAngles_ConvertKnownRotationBothWays()
	{
		// The name gives the axes in rotation order, the first one applied first.
		Quaternion q321 = Rx(A) * Ry(B) * Rz(C), q123 = Rz(C) * Ry(B) * Rx(A), q132 = Ry(B) * Rz(C) * Rx(A);

		AssertAngles(A, B, C, new EulerAngles321(q321).Angles);
		AssertAngles(A, B, C, new EulerAngles123(q123).Angles);
		AssertAngles(A, B, C, new EulerAngles132(q132).Angles);
		// The constructors take the angles in the axis order of the type's name (321: Z, Y, X;
		// 132: X, Z, Y), while Angles reports them as X, Y, Z.
		AssertSameRotation(q321, new EulerAngles321(C, B, A).ToQuaternion());
		AssertSameRotation(q123, new EulerAngles123(A, B, C).ToQuaternion());
		AssertSameRotation(q132, new EulerAngles132(A, C, B).ToQuaternion());
	}

	[Fact]
	public void EulerAngles_GimbalLockPutsTheWholeTurnOnOneOuterAxis()
	{
		// A 90 degree middle turn lines up the X and Z axes, so only their combined turn is fixed;
		// the test expects RZ exactly zero and the round trip to hold.
		Quaternion locked = Rx(A) * Ry(MathHelper.PiOver2) * Rz(C);

		var angles = new EulerAngles321(locked);

		Assert.Equal(0f, angles.RZ);
		Assert.Equal(MathHelper.PiOver2, angles.RY, 4);
		AssertSameRotation(locked, angles.ToQuaternion());
	}

	[Fact]
	public void SwingTwist_SplitsKnownRotationIntoSwingAndSignedTwist()
	{
		// The bone points along +X: swing it 40 degrees in the XY plane, twisted 25 degrees about itself.
		float swing = MathHelper.ToRadians(40), twist = MathHelper.ToRadians(25);

		// The twist about the bone axis is applied first, then the swing about Z, which shows up
		// as Swing2 with none in Swing1.
		var result = new SwingTwist(Rz(swing) * Rx(twist));
		var opposite = new SwingTwist(Rz(swing) * Rx(-twist));

		Assert.Equal(swing, result.Swing, 4);
		Assert.Equal(swing, result.Swing2, 4);
		Assert.Equal(0f, result.Swing1, 4);
		Assert.Equal(twist, result.Twist, 4);
		Assert.Equal(-twist, opposite.Twist, 4);
	}

	// f(x, y) = (x - 0.3)^2 + 2 (y + 0.2)^2 + 1, least at (0.3, -0.2).
	sealed class Bowl : ObjectiveFunction
	{
		public override int GetDimension() => 2;
		public override bool IsDifferentialAvailable() => false;
		public override double Evaluate(double[] p) => (p[0] - 0.3) * (p[0] - 0.3) + 2 * (p[1] + 0.2) * (p[1] + 0.2) + 1;
	}

	[Fact]
	public void DifferentialEvolutionSolver_FindsMinimumThroughObjectiveAdapter()
	{
		// As LimbPoseOptimizer2.Solve drives it: one generation per Solve call.
		var bowl = new Bowl();
		var problem = new ObjectiveAdapter(bowl, 40);
		var engine = new DifferentialEvolutionSolver(problem, new DifferentialEvolutionOperator());

		for (int i = 0; i < 150; i++)
			engine.Solve();

		// The result is read back from the bowl, not from the solver.
		Assert.Equal(0.3, bowl.GetParameters()[0], 3);
		Assert.Equal(-0.2, bowl.GetParameters()[1], 3);
		Assert.Equal(1.0, problem.BestValue, 6);
	}

	[Fact]
	public void NelderMeadOptimizer_FindsMinimumFromZeroStart()
	{
		// As LimbPoseAligner runs it.
		var bowl = new Bowl();
		var optimizer = new NelderMeadOptimizer(bowl, 150);
		optimizer.SetZeroStep(1.0);

		optimizer.MinimizeFrom(new DoubleVector(2, 0.0));

		Assert.Equal(0.3, bowl.GetParameters()[0], 3);
		Assert.Equal(-0.2, bowl.GetParameters()[1], 3);
	}
}
