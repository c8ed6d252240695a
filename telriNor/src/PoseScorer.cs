/*
 * Adds a posture penalty to each animation frame's energy: how far the chest rotation is from the
 * bind pose, plus a forward-lean angle, each weighted by 3 times AverageDistance. The target
 * setters only store the arrays, and no output texture is produced.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class PoseScorer : EnergyFunctionBase
{
	CharacterModel model;
	Character3D character;
	Texture2D[] renderTargets;
	Texture2D[] backTargets;

	public PoseScorer(CharacterModel model)
	{
		this.model = model;
		this.character = model.Character3D;
	}

	public override Texture2D[] GetRenderTargets()
	{
		return renderTargets;
	}

	public override void SetRenderTargets(Texture2D[] value)
	{
		renderTargets = value;
	}

	public override Texture2D[] GetBackTargets()
	{
		return backTargets;
	}

	public override void SetBackTargets(Texture2D[] value)
	{
		backTargets = value;
	}

	public override Texture2D GetOutputTexture()
	{
		return null;
	}

	public override void ComputeCollisions(AnimationFrame[] frames, double[] energies)
	{
		// Adds to the energies rather than overwriting them, so energies must hold at least
		// frames.Length entries; a frame with a null pose is scored with the character's current
		// pose.
		for (int i = 0; i < frames.Length; i++)
			energies[i] += ScorePose(frames[i].pose);
		EnergyFunctionBase.Discard(energies);
	}

	double ScorePose(Pose3D pose)
	{
		if (pose == null)
			pose = character.CurrentPose;
		double result = 0;
		result += 3.0 * AverageDistance * GetBoneDeviation(character.Chest, pose);
		result += 3.0 * AverageDistance * GetForwardLean(pose);
		return result;
	}

	double GetBoneDeviation(Bone3D bone, Pose3D pose)
	{
		return SplineSmoother.GetShortestAngleBetween(pose.Rotations[bone.Index], character.BindPose.Rotations[bone.Index]);
	}

	double GetForwardLean(Pose3D pose)
	{
		Vector3 leftShin = Vector3.Transform(character.LShin.Offset, pose.Rotations[character.LThigh.Index]);
		Vector3 rightShin = Vector3.Transform(character.RShin.Offset, pose.Rotations[character.RThigh.Index]);
		Vector3 legs = 0.5f * (leftShin + rightShin);
		legs.Normalize();
		Vector3 spine = Vector3.Transform(Vector3.UnitY, pose.Rotations[character.MiddleSpine.Index]);
		// Uses the Z difference between the spine's rotated up vector and the averaged, normalised
		// shin direction; for example, 0.5 against 0 gives atan(0.5), about 0.46 radians.
		return Math.Atan(Math.Abs(spine.Z - legs.Z));
	}
}
