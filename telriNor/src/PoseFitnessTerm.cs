using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

/// <summary>
/// Penalizes bone twists and root rotation that differ from the values stored in the current frame.
/// </summary>
public sealed class PoseFitnessTerm : EnergyFunctionBase
{
	const double TwistWeight = 0.0045000001341104524;
	/// <summary>
	/// Root rotation weighs ten times as much per unit as a bone's twist difference.
	/// </summary>
	const double RootRotationWeight = 0.045000001341104524;

	private CharacterModel model;
	private Texture2D[] renderTargets;
	private Texture2D[] backTargets;

	public PoseFitnessTerm(CharacterModel model)
	{
		this.model = model;
	}

	public override Texture2D[] GetRenderTargets()
	{
		return renderTargets;
	}

	public override void SetRenderTargets(Texture2D[] targets)
	{
		renderTargets = targets;
	}

	public override Texture2D[] GetBackTargets()
	{
		return backTargets;
	}

	public override void SetBackTargets(Texture2D[] targets)
	{
		backTargets = targets;
	}

	public override Texture2D GetOutputTexture()
	{
		return null;
	}

	public override void ComputeCollisions(AnimationFrame[] frames, double[] errors)
	{
		// Adds to each existing entry so several terms can sum into one array. errors needs at
		// least frames.Length entries.
		for (int i = 0; i < frames.Length; i++)
		{
			errors[i] += ComputeError(frames[i].pose);
		}
	}

	private double ComputeError(Pose3D pose)
	{
		return ComputePoseError(model.Character3D, pose, GetCurrentFrame());
	}

	public static double ComputePoseError(Character3D character, Pose3D pose, AnimationFrame frame)
	{
		// Targets come from the current frame, not the frame being scored. Its scales array
		// supplies the twist targets.
		double twistError = ComputeTwistError(character, pose, frame.scales);
		double rootError = ComputeRootError(character, pose, frame.rotations);
		return twistError + rootError;
	}

	private static double ComputeTwistError(Character3D character, Pose3D pose, float?[] twists)
	{
		double error = 0d;
		for (int i = 0; i < character.Bones.Count; i++)
		{
			// Bones without a stored twist add nothing. twists is read by list position i, but the
			// pose is read by bone.Index.
			if (twists[i].HasValue)
			{
				Bone3D bone = character.Bones[i];
				Quaternion rotation = pose.Rotations[bone.Index];
				float twist = bone.Limit.GetTwist(rotation);
				float difference = Math.Abs(twist - twists[i].Value);
				error += TwistWeight * difference;
			}
		}
		return error;
	}

	private static double ComputeRootError(Character3D character, Pose3D pose, Quaternion?[] rotations)
	{
		// When the frame holds no root rotation, there is no root penalty.
		if (rotations[character.Root.Index].HasValue)
		{
			Quaternion current = pose.Rotations[character.Root.Index];
			Quaternion target = rotations[character.Root.Index].Value;
			return RootRotationWeight * SplineSmoother.GetShortestAngleBetween(current, target);
		}
		return 0d;
	}
}
