using System;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;

/// <summary>
/// Base of the animation writers: a character and its poses go to one file.
/// </summary>
internal abstract class AnimationExporterBase
{
	/// <summary>
	/// Factor applied to positions when they are written.
	/// </summary>
	public float Scale = 1f;

	/// <summary>
	/// Turns the character and its motion before they are written; null leaves them as they are.
	/// </summary>
	public Quaternion? Rotation;

	/// <summary>
	/// Euler angle order in which rotations are written.
	/// </summary>
	public Type EulerAnglesType = typeof(EulerAngles321);

	public abstract void ExportAnimation(string path, Character3D character, Pose3D[] poses, TimeSpan frameTime);
}
