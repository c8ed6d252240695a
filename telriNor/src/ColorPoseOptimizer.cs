/*
 * Optimizes one RGB color for an actor's appearance through three parameters, reporting 30 samples
 * and at most 50 iterations. ApplyParameters clones the base appearance, clears the pose, reads
 * the three values as red, green and blue, and hands the color to the subclass. ExtraCost adds a
 * penalty for each value outside [0, 1].
 */
using System;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;



public abstract class ColorPoseOptimizer : FrameItem
{
	protected abstract void ApplyColorAppearance(Color color, ActorAppearance appearance);
	
	[System.Runtime.CompilerServices.SpecialName]
	public override int GetParameterCount()
	{
		return 3;
	}
	
	[System.Runtime.CompilerServices.SpecialName]
	public override int GetSampleCount()
	{
		return this.GetParameterCount() * 10;
	}
	
	[System.Runtime.CompilerServices.SpecialName]
	public override int MaxIterations()
	{
		return 50;
	}
	
	protected override void Initialize(CharacterModel projectContext)
	{
		projectContext.CostFunction.SetFlagOne(false);
	}
	
	public override void ApplyParameters(double[] poseParameters, AnimationFrame characterPose)
	{
		characterPose.appearance = this.BaseState.appearance.Clone();
		// A null pose is later filled with the character's current pose by
		// VideoFrameRenderer.UploadPoses.
		characterPose.pose = null;
		int i = 0;
		Microsoft.Xna.Framework.Graphics.Color color = this.ReadColor(poseParameters, ref i);
		this.ApplyColorAppearance(color, characterPose.appearance);
	}

   	private Microsoft.Xna.Framework.Graphics.Color ReadColor(double[] values, ref int index)
	{
		float red = (float)values[index++];
		float green = (float)values[index++];
		float blue = (float)values[index++];
		return new Microsoft.Xna.Framework.Graphics.Color(new Microsoft.Xna.Framework.Vector3(red, green, blue));
	}

	protected override double ExtraCost(double[] t)
	{
		double distance = 0;

		distance += HardcodedConstraints(t[0]);
		distance += HardcodedConstraints(t[1]);
		distance += HardcodedConstraints(t[2]);
		
		return distance;
	}

	private double HardcodedConstraints(double t)
	{
		double distance = 0;

		if (t > 1.0)
		{
			distance += t;
		}
		if (t < 0.0)
		{
			// Each out-of-range value is scaled by 100: 1.5 costs 150, and -0.2 costs (1 + 0.2) *
			// 100 = 120.
			distance += 1 + (Math.Abs(t) );
		}

		return distance * 100;
	}
}
