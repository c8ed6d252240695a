using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.SMD;
using Xunit;

public class SmdTests
{
	static string Export(Character3D character, Pose3D[] poses)
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".smd");
		// The 0.04 s interval is not written to the file.
		new SmdWriter().ExportAnimation(path, character, poses, TimeSpan.FromSeconds(0.04));
		return path;
	}

	[Fact]
	public void SmdWriter_AnimationReadBackBySmdCharacterLoaderGivesSameSkeletonAndRotations()
	{
		// MocapContext.ExportAnimation then Import / ImportTargetCharacter with a .smd file.
		Character3D character = AnimationFormatTests.CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Pose3D[] poses = AnimationFormatTests.CreatePoses();
		string path = Export(character, poses);
		var loader = new SmdCharacterLoader();
		string[] lines;
		try
		{
			loader.LoadFromFile(path, null);
			// Lines are read before the finally deletes the file.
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
			AnimationFormatTests.AssertNear(character.Bones[i].Offset, loaded.Bones[i].Offset);
		// SMD has no frame rate: the 30 fps default.
		Assert.Equal(TimeSpan.FromTicks(333333), loader.GetFrameInterval());
		Assert.Equal(poses.Length, loader.GetPoses().Length);
		for (int f = 0; f < poses.Length; f++)
		{
			AnimationFormatTests.AssertNear(poses[f].Translation, loader.GetPoses()[f].Translation);
			for (int i = 0; i < 4; i++)
				AnimationFormatTests.AssertSameRotation(poses[f].Rotations[i], loader.GetPoses()[f].Rotations[i]);
		}
		// The file's rotations are radians turning about X, then Y, then Z: Spine in the last frame.
		float[] spine = lines[^4].Split(' ').Skip(4).Select(ImporterBase.ParseFloat).ToArray();
		AnimationFormatTests.AssertSameRotation(poses[1].Rotations[1], Quaternion.CreateFromAxisAngle(Vector3.UnitZ, spine[2]) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, spine[1]) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, spine[0]));
	}

	[Fact]
	public void SmdCharacterLoader_RefusesBrokenFileWithMessage()
	{
		string path = Export(AnimationFormatTests.CreateCharacter(new Vector3(0, 0.3f, 0.05f)), AnimationFormatTests.CreatePoses());
		try
		{
			string[] lines = File.ReadAllLines(path);
			// A wrong version line, a node id out of order, a time block missing a bone, and a
			// skeleton without its end.
			var broken = new[] { ("version 1", lines.Skip(1).Prepend("version 2")), ("node 1", lines.Select((l, i) => i == 3 ? "2" + l.Substring(1) : l)),
				("4 bones in the time block, not 3", lines.Where((l, i) => i != lines.Length - 2)), ("more lines", lines.SkipLast(1)) };
			// lines[3] is the entry of node 1, its id changed to 2. Dropping the second-last line
			// takes a bone from the last time block, and dropping the last line leaves the
			// skeleton unclosed.
			foreach (var (message, file) in broken)
			{
				File.WriteAllLines(path, file);
				// Assert.Throws wants exactly FormatException, and its message must name the
				// fault.
				Assert.Contains(message, Assert.Throws<FormatException>(() => new SmdCharacterLoader().LoadFromFile(path, null)).Message);
			}
		}
		finally
		{
			File.Delete(path);
		}
	}
}
