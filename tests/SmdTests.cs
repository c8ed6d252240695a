using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.SMD;
using Xunit;

public class SmdTests
{
	// Hips > Spine > Head > end site, built like AnimationFormatTests' character.
	static Character3D CreateCharacter()
	{
		var character = new Character3D();
		Bone3D parent = null;
		foreach (var (name, offset) in new[] { ("Hips", Vector3.Zero), ("Spine", new Vector3(0, 0.1f, 0)), ("Head", new Vector3(0, 0.3f, 0.05f)), ("HeadEnd", new Vector3(0, 0.2f, 0)) })
		{
			var bone = new Bone3D { Name = name, Index = character.Bones.Count, Character = character, IsEndSite = name == "HeadEnd", DefaultOffset = offset };
			parent?.AddChild(bone);
			character.Bones.Add(bone);
			parent = bone;
		}
		character.Root = character.Bones[0];
		character.BindPose = new Pose3D(4);
		character.BindPose.SetRotationsToIdentity();
		character.CurrentPose = character.BindPose.Clone();
		character.Height = character.DefaultHeight;
		return character;
	}

	static Pose3D[] CreatePoses()
	{
		return Enumerable.Range(0, 2).Select(f =>
		{
			var pose = new Pose3D(4) { Translation = new Vector3(0.1f * f, 0.9f, -0.2f + 0.3f * f) };
			for (int i = 0; i < 4; i++)
				pose.Rotations[i] = Quaternion.CreateFromYawPitchRoll(0.3f * (i + 1) - f, 0.2f + 0.4f * f, -0.5f + 0.1f * i);
			return pose;
		}).ToArray();
	}

	static void AssertSameRotation(Quaternion expected, Quaternion actual)
	{
		float dot = expected.X * actual.X + expected.Y * actual.Y + expected.Z * actual.Z + expected.W * actual.W;
		Assert.True(Math.Abs(dot) > 0.99999f, expected + " != " + actual);
	}

	static void AssertNear(Vector3 expected, Vector3 actual)
	{
		Assert.True((expected - actual).Length() < 1e-4f, expected + " != " + actual);
	}

	static string Export(Character3D character, Pose3D[] poses)
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".smd");
		new SmdWriter().ExportAnimation(path, character, poses, TimeSpan.FromSeconds(0.04));
		return path;
	}

	[Fact]
	public void SmdWriter_AnimationReadBackBySmdCharacterLoaderGivesSameSkeletonAndRotations()
	{
		// MocapContext.ExportAnimation then Import / ImportTargetCharacter with a .smd file.
		Character3D character = CreateCharacter();
		Pose3D[] poses = CreatePoses();
		string path = Export(character, poses);
		var loader = new SmdCharacterLoader();
		string[] lines;
		try
		{
			loader.LoadFromFile(path, null);
			lines = File.ReadAllLines(path);
		}
		finally
		{
			File.Delete(path);
		}

		Character3D loaded = loader.GetCharacter();
		Assert.True(loaded.IsCompatible(character));
		Assert.Equal(character.Bones.Select(b => (b.Name, b.Parent?.Name, b.IsEndSite)), loaded.Bones.Select(b => (b.Name, b.Parent?.Name, b.IsEndSite)));
		for (int i = 0; i < 4; i++)
			AssertNear(character.Bones[i].Offset, loaded.Bones[i].Offset);
		// SMD has no frame rate: the 30 fps default.
		Assert.Equal(TimeSpan.FromTicks(333333), loader.GetFrameInterval());
		Assert.Equal(poses.Length, loader.GetPoses().Length);
		for (int f = 0; f < poses.Length; f++)
		{
			AssertNear(poses[f].Translation, loader.GetPoses()[f].Translation);
			for (int i = 0; i < 4; i++)
				AssertSameRotation(poses[f].Rotations[i], loader.GetPoses()[f].Rotations[i]);
		}
		// The file's rotations are radians turning about X, then Y, then Z: Spine in the last frame.
		float[] spine = lines[^4].Split(' ').Skip(4).Select(ImporterBase.ParseFloat).ToArray();
		AssertSameRotation(poses[1].Rotations[1], Quaternion.CreateFromAxisAngle(Vector3.UnitZ, spine[2]) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, spine[1]) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, spine[0]));
	}

	[Fact]
	public void SmdCharacterLoader_RefusesBrokenFileWithMessage()
	{
		string path = Export(CreateCharacter(), CreatePoses());
		try
		{
			string[] lines = File.ReadAllLines(path);
			// A wrong version line, a node id out of order, a time block missing a bone, and a
			// skeleton without its end.
			var broken = new[] { ("version 1", lines.Skip(1).Prepend("version 2")), ("node 1", lines.Select((l, i) => i == 3 ? "2" + l.Substring(1) : l)),
				("4 bones in the time block, not 3", lines.Where((l, i) => i != lines.Length - 2)), ("more lines", lines.SkipLast(1)) };
			foreach (var (message, file) in broken)
			{
				File.WriteAllLines(path, file);
				Assert.Contains(message, Assert.Throws<FormatException>(() => new SmdCharacterLoader().LoadFromFile(path, null)).Message);
			}
		}
		finally
		{
			File.Delete(path);
		}
	}
}
