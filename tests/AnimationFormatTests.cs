using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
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

	// Without the string table (not in the tree) each id reads as a key, so the BVH writer's
	// keywords, number formats and indents are keys: a BVH file written here shows its structure
	// but no numbers, and the loader, whose keywords are other ids, does not read it back.
	static string Key(int id)
	{
		return StringLookup.LoadString(id);
	}

	static string[] ExportBvh(BvhWriter writer, Character3D character, Pose3D[] poses)
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bvh");
		try
		{
			writer.ExportAnimation(path, character, poses, FrameTime);
			return File.ReadAllLines(path);
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void BvhWriter_WritesOneBlockPerBoneAndOneMotionLinePerPoseInHierarchyOrder()
	{
		// MocapContext.ExportAnimation with a .bvh file.
		string[] lines = ExportBvh(new BvhWriter(), CreateCharacter(new Vector3(0, 0.3f, 0.05f)), CreatePoses());

		string tab = Key(-1634214086);
		string[] blocks = { Key(-1634214779), tab + Key(-1634214142), tab + tab + Key(-1634214142), tab + tab + tab + Key(-1634214047) };
		Assert.Equal(Key(-1634214731), lines[0]);
		Assert.Equal(blocks, lines.Where(l => l == blocks[0] || l.EndsWith(Key(-1634214142)) || l.EndsWith(Key(-1634214047))));
		// A motion line: the translation, then one rotation for each bone but the end site.
		string motion = Key(-1634214078) + Key(-1634213978) + Key(-1634213978) + Key(-1634213978);
		Assert.Equal(new[] { motion, motion }, lines.SkipWhile(l => l != Key(-1634214715)).Skip(3));
	}

	[Fact]
	public void BvhWriter_3DMaxBipedRotationTurnsSkeletonAndMotionAlike()
	{
		// MocapContext.ExportAnimation_3DMAX_Biped: Y-up turned to Z-up, skeleton and poses alike.
		Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Pose3D[] poses = CreatePoses();

		string[] lines = ExportBvh(new BvhWriter { Rotation = rotation }, character, poses);
		Assert.Equal(ExportBvh(new BvhWriter(), character, poses).Length, lines.Length);

		Character3D turned = character.Transform(rotation);
		for (int f = 0; f < poses.Length; f++)
		{
			Matrix[] original = character.ToAbsolutePose(poses[f]);
			Matrix[] turnedPose = turned.ToAbsolutePose(character.Transform(poses[f], rotation));
			for (int i = 0; i < 4; i++)
			{
				AssertNear(Vector3.Transform(original[i].Translation, rotation), turnedPose[i].Translation);
				AssertSameRotation(rotation * Quaternion.CreateFromRotationMatrix(original[i]) * Quaternion.Inverse(rotation), Quaternion.CreateFromRotationMatrix(turnedPose[i]));
			}
		}
	}

	[Fact]
	public void Import_TakesOnlyASkeletonCompatibleWithTheCharacter()
	{
		// MocapContext.Import refuses a skeleton that IsCompatible rejects; a uniformly larger copy fits.
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Character3D larger = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		larger.Scale = 2f;

		Assert.True(larger.IsCompatible(character));
		Assert.False(CreateCharacter(new Vector3(0.3f, 0, 0.05f)).IsCompatible(character));
	}

	[Fact]
	public void BvhCharacterLoader_ReadsMotionFollowedByBlankLines()
	{
		// MocapContext.Import with a .bvh file whose frame data ends in empty lines, as many files do.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bvh");
		try
		{
			File.WriteAllLines(path, new[]
			{
				Key(-1634214731), Key(-1634213897) + " Hips", Key(-1634217445), Key(-1634214349) + " 0 0 0",
				Key(-1634214301) + " 3 " + Key(-1634215674) + " " + Key(-1634215642) + " " + Key(-1634215626),
				Key(-1634214047), Key(-1634217445), Key(-1634214349) + " 0 1 0", Key(-1634217373), Key(-1634217373),
				Key(-1634214715), Key(-1634214305) + ": 1", Key(-1634214240) + ": 0.04", "10 20 30", "", ""
			});
			var loader = new BvhCharacterLoader();
			loader.LoadFromFile(path, null);
			Assert.Single(loader.GetPoses());
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void BvhCharacterLoader_RefusesFileWithoutItsKeywordsWithItsOwnMessage()
	{
		// MocapContext.Import / ImportTargetCharacter with a .bvh file: a file without the header, one
		// that ends before its motion, and a joint without its opening line.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bvh");
		var files = new[]
		{
			(new[] { "x" }, Key(-1634213958)),
			(new[] { Key(-1634214731) }, Key(-1634213997)),
			(new[] { Key(-1634214731), Key(-1634213897) + " Hips", "x" }, Key(-1634213935) + "x"),
		};
		try
		{
			foreach (var (file, message) in files)
			{
				File.WriteAllLines(path, file);
				Assert.Equal(message, Assert.Throws<Exception>(() => new BvhCharacterLoader().LoadFromFile(path, null)).Message);
			}
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void AnimationExporter_ColladaHoldsEachBonesMatrixPerPoseInHierarchyOrder()
	{
		// MocapContext.ExportAnimation with a .dae file: one TRANSFORM source a bone, column by column,
		// keyed one frame time apart (here NTSC video's, which is no whole fraction of a second).
		Character3D character = CreateCharacter(new Vector3(0, 0.3f, 0.05f));
		Pose3D[] poses = CreatePoses();
		TimeSpan frameTime = TimeSpan.FromTicks(333667);
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dae");
		XDocument document;
		try
		{
			new AnimationExporter().ExportAnimation(path, character, poses, frameTime);
			document = XDocument.Load(path);
		}
		finally
		{
			File.Delete(path);
		}

		foreach (var times in document.Descendants("FloatListXmlWriter").Where(e => e.Parent.Descendants("Value").Any(v => (string)v.Attribute("value") == "TIME")))
			Assert.Equal(new[] { 0f, (float)frameTime.TotalSeconds }, times.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(ImporterBase.ParseFloat));
		var sources = document.Descendants("FloatListXmlWriter").Where(e => e.Parent.Descendants("Value").Any(v => (string)v.Attribute("value") == "TRANSFORM")).ToList();
		Assert.Equal(character.Bones.Count, sources.Count);
		for (int i = 0; i < sources.Count; i++)
		{
			Bone3D bone = character.Bones[i];
			Assert.StartsWith(bone.Name + "_", (string)sources[i].Attribute("xmlWriterClassName"));
			float[] v = sources[i].Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(ImporterBase.ParseFloat).ToArray();
			Assert.Equal(16 * poses.Length, v.Length);
			for (int f = 0; f < poses.Length; f++)
			{
				int o = 16 * f;
				var matrix = new Matrix(v[o], v[o + 4], v[o + 8], v[o + 12], v[o + 1], v[o + 5], v[o + 9], v[o + 13], v[o + 2], v[o + 6], v[o + 10], v[o + 14], v[o + 3], v[o + 7], v[o + 11], v[o + 15]);
				AssertSameRotation(poses[f].Rotations[i], Quaternion.CreateFromRotationMatrix(matrix));
				AssertNear(100 * (i == 0 ? poses[f].Translation + bone.Offset : bone.Offset), matrix.Translation);
			}
		}
	}

	[Fact]
	public void ColladaCharacterImporter_RefusesForeignXmlWithItsOwnMessage()
	{
		// MocapContext.ImportTargetCharacter with a .dae file that is no document of its kind.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dae");
		try
		{
			File.WriteAllText(path, "<x/>");
			Assert.Equal(Key(-1634215300), Assert.Throws<System.Xml.XmlException>(() => new ColladaCharacterImporter().LoadFromFile(path, null)).Message);
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void ColladaSceneNode_ComposesOnlyTheElementsItHoldsAndReadsThemBack()
	{
		// As the importer builds a node's transform from its elements; cleared elements no longer count.
		var node = new SceneNode();
		var element = new SettingsXmlWriter();
		element.SetMatrix(Matrix.CreateTranslation(5, 0, 0));
		node.AddElement(element);
		node.ClearElements();
		element = new SettingsXmlWriter();
		element.SetMatrix(Matrix.CreateScale(2) * Matrix.CreateTranslation(0, 1, 0));
		node.AddElement(element);
		Assert.Equal(Matrix.CreateScale(2) * Matrix.CreateTranslation(0, 1, 0), node.GetWorldMatrix());
		AssertNear(new Vector3(0, 1, 0), node.GetLocalPosition());
		AssertNear(new Vector3(2), node.GetLocalScale());
	}

	[Fact]
	public void WeightedIndexSet_WrittenAndReadBackKeepsItsGroupSizesAndIndices()
	{
		string xml = "<" + Key(-1634213851) + " " + Key(-1634221003) + "=\"2\"><" + Key(-1634213395) + ">3 2</" + Key(-1634213395) + "><" + Key(-1634213633) + "/></" + Key(-1634213851) + ">";
		Func<string, WeightedIndexSet> read = text =>
		{
			var reader = System.Xml.XmlReader.Create(new StringReader(text));
			reader.MoveToContent();
			return new WeightedIndexSet(reader);
		};
		var set = read(xml);
		var written = new StringWriter();
		using (var writer = System.Xml.XmlWriter.Create(written))
			set.WriteXml(writer);
		Assert.Equal(set, read(written.ToString()));
	}
}
