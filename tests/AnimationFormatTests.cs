using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using telriNor.BVH;
using telriNor.CharacterAnimation;
using Xunit;

public class AnimationFormatTests
{
	static readonly TimeSpan FrameTime = TimeSpan.FromTicks(333333);

	// Hips > Spine > Head > end site, as the scene character's bones are set up.
	internal static Character3D CreateCharacter(Vector3 headOffset)
	{
		var character = new Character3D();
		Bone3D parent = null;
		foreach (var (name, offset) in new[] { ("Hips", Vector3.Zero), ("Spine", new Vector3(0, 0.1f, 0)), ("Head", headOffset), ("HeadEnd", new Vector3(0, 0.2f, 0)) })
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

	internal static Pose3D[] CreatePoses()
	{
		return Enumerable.Range(0, 2).Select(f =>
		{
			var pose = new Pose3D(4) { Translation = new Vector3(0.1f * f, 0.9f, -0.2f + 0.3f * f) };
			for (int i = 0; i < 3; i++)
				pose.Rotations[i] = Quaternion.CreateFromYawPitchRoll(0.3f * (i + 1) - f, 0.2f + 0.4f * f, -0.5f + 0.1f * i);
			pose.Rotations[3] = Quaternion.Identity;
			return pose;
		}).ToArray();
	}

	internal static void AssertSameRotation(Quaternion expected, Quaternion actual)
	{
		float dot = expected.X * actual.X + expected.Y * actual.Y + expected.Z * actual.Z + expected.W * actual.W;
		Assert.True(Math.Abs(dot) > 0.99999f, expected + " != " + actual);
	}

	internal static void AssertNear(Vector3 expected, Vector3 actual)
	{
		Assert.True((expected - actual).Length() < 1e-4f, expected + " != " + actual);
	}

	static BvhCharacterLoader ExportAndLoadBvh(AnimationExporterBase writer, Character3D character, Pose3D[] poses)
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bvh");
		try
		{
			writer.ExportAnimation(path, character, poses, FrameTime);
			var loader = new BvhCharacterLoader();
			loader.LoadFromFile(path, null);
			return loader;
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void BvhWriter_PoseReadBackByBvhCharacterLoaderGivesSameSkeletonAndRotations()
	{
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Pose3D[] poses = CreatePoses();

		BvhCharacterLoader loader = ExportAndLoadBvh(new BvhWriter(), character, poses);

		Character3D loaded = loader.GetCharacter();
		Assert.True(loaded.IsCompatible(character));
		Assert.Equal(new[] { "Hips", "Spine", "Head" }, loaded.Bones.Take(3).Select(b => b.Name));
		AssertNear(character.Bones[2].Offset, loaded.Bones[2].Offset);
		Assert.Equal(FrameTime, loader.GetFrameInterval());
		Assert.Equal(poses.Length, loader.GetPoses().Length);
		for (int f = 0; f < poses.Length; f++)
		{
			AssertNear(poses[f].Translation, loader.GetPoses()[f].Translation);
			for (int i = 0; i < 4; i++)
				AssertSameRotation(poses[f].Rotations[i], loader.GetPoses()[f].Rotations[i]);
		}
	}

	[Fact]
	public void BvhWriter_3DMaxBipedRotationTurnsSkeletonAndMotionAlike()
	{
		// MocapContext.ExportAnimation_3DMAX_Biped: Y-up turned to Z-up.
		Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Pose3D[] poses = CreatePoses();

		BvhCharacterLoader loader = ExportAndLoadBvh(new BvhWriter { Rotation = rotation }, character, poses);

		for (int f = 0; f < poses.Length; f++)
		{
			Matrix[] original = character.ToAbsolutePose(poses[f]);
			Matrix[] turned = loader.GetCharacter().ToAbsolutePose(loader.GetPoses()[f]);
			for (int i = 0; i < 4; i++)
			{
				AssertNear(Vector3.Transform(original[i].Translation, rotation), turned[i].Translation);
				AssertSameRotation(rotation * Quaternion.CreateFromRotationMatrix(original[i]) * Quaternion.Inverse(rotation), Quaternion.CreateFromRotationMatrix(turned[i]));
			}
		}
	}

	[Fact]
	public void BvhCharacterLoader_CompatibilityDecidesWhetherImportTakesTheFile()
	{
		// Import refuses a skeleton that IsCompatible rejects; a uniformly larger copy still fits.
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Character3D larger = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		larger.Scale = 2f;
		Character3D turned = CreateCharacter(new Vector3(0.3f, 0, 0.05f));

		Assert.True(ExportAndLoadBvh(new BvhWriter(), larger, CreatePoses()).GetCharacter().IsCompatible(character));
		Assert.False(ExportAndLoadBvh(new BvhWriter(), turned, CreatePoses()).GetCharacter().IsCompatible(character));
	}

	[Fact]
	public void BvhCharacterLoader_RefusesFileWithBrokenHierarchy()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bvh");
		try
		{
			new BvhWriter().ExportAnimation(path, CreateCharacter(new Vector3(0, 0.3f, 0.05f)), CreatePoses(), FrameTime);
			string[] lines = File.ReadAllLines(path);
			int spine = Array.FindIndex(lines, l => l.EndsWith(" Spine"));
			int motion = Array.IndexOf(lines, StringLookup.LoadString(-1634214715));
			// Each file has one line spoilt: the header keyword, then the Spine joint's brace, offset
			// and channels, and last a file that ends before its motion.
			var broken = new[] { 0, spine + 1, spine + 2, spine + 3 }.Select(i => lines.Select((l, j) => j == i ? "x" + l : l).ToArray()).Append(lines.Take(motion).ToArray());
			foreach (string[] file in broken)
			{
				File.WriteAllLines(path, file);
				Assert.Throws<Exception>(() => new BvhCharacterLoader().LoadFromFile(path, null));
			}
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void AnimationExporter_ColladaHoldsEachBoneAndFrame()
	{
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Pose3D[] poses = CreatePoses();
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dae");
		var importer = new ColladaCharacterImporter();
		try
		{
			new AnimationExporter().ExportAnimation(path, character, poses, FrameTime);
			importer.LoadFromFile(path, null);
		}
		finally
		{
			File.Delete(path);
		}

		Assert.Equal(character.Bones.Select(b => b.Name), importer.GetCharacter().Bones.Select(b => b.Name));
		Assert.Equal(poses.Length, importer.GetPoses().Length);
		for (int f = 0; f < poses.Length; f++)
		{
			AssertNear(poses[f].Translation, importer.GetPoses()[f].Translation);
			for (int i = 0; i < 4; i++)
				AssertSameRotation(poses[f].Rotations[i], importer.GetPoses()[f].Rotations[i]);
		}
	}
}
