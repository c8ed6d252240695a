/*
 * Writes a posed character's animation as a COLLADA XML document to the path passed as name.
 * ExportAnimation builds an asset header, then a bone animation tree that starts at Bones[0] and
 * recurses through the children, then a visual scene skeleton that starts at Root, sets the
 * "#Scene" reference and writes indented UTF-8 XML. Each bone gets three sources (times, matrices,
 * interpolations), a sampler and a channel. All of their ids are made from the bone name,
 * "_animation" and shared suffix strings, which lets the sampler and channel refer to the sources
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Microsoft.Xna.Framework;

using telriNor.CharacterAnimation;
using telriNor.CharacterAnimation.ImportExport.ColladaObjectModel;

internal sealed class AnimationExporter : AnimationExporterBase
{
	/// <summary>
	/// The name is both the output file path and the website field of the asset contributor. Poses
	/// are taken as evenly spaced, timeBetweenPoses apart.
	/// </summary>
	public override void ExportAnimation(string name, Character3D character, Pose3D[] poses, TimeSpan timeBetweenPoses)
	{
		Document result = new Document();

		result.SetHeader(CreateAssetElement(name));

		result.GetSections().Add(CreateBoneAnimation(character.Bones[0], poses, timeBetweenPoses));

		result.GetLinks().Add(CreateVisualScene(character));

		NamedValueElement scene = new NamedValueElement();
		scene.SetValue("#Scene");
		result.SetOptions(scene);

		// XmlTextWriter creates or overwrites the file at that path, and the using block disposes
		// it even if WriteXml throws.
		using (var sw = new XmlTextWriter(name, Encoding.UTF8))
		{
			sw.Formatting = Formatting.Indented;

			result.WriteXml(sw);
			sw.Close();
		}
	}

	/// <summary>
	/// All three sources use the same "animation" name, so their ids match the references that the
	/// sampler and channel build from the bone name. The recursion makes the output tree mirror the
	/// bone hierarchy.
	/// </summary>
	private static BoneNode CreateBoneAnimation(Bone3D bone, Pose3D[] poses, TimeSpan timeBetweenPoses)
	{
		BoneNode result = new BoneNode();

		result.GetSegments().Add(CreateBoneAnimationElement("animation", bone, poses, timeBetweenPoses));
		result.GetSegments().Add(CreateBoneOutputAnimationElement("animation", bone, poses));
		result.GetSegments().Add(CreateBoneInterpolationAnimationElement("animation", bone, poses));

		result.GetJoints().Add(CreateBoneSamplerElement("animation", bone));
		result.GetMarkers().Add(CreateBoneChannelElement("animation", bone));
		foreach (Bone3D child in bone.Children)
		{
			result.GetChildBones().Add(CreateBoneAnimation(child, poses, timeBetweenPoses));
		}

		return result;
	}

	private static ItemGroup CreateBoneSamplerElement(string name, Bone3D bone)
	{
		ItemGroup result = new ItemGroup();
		result.SetName(bone.Name + "_" + name + StringLookup.LoadString(-1634213067));

		// The three inputs point at the source prefix plus the same suffixes that
		// CreateBoneAnimationElement, CreateBoneOutputAnimationElement and
		// CreateBoneInterpolationAnimationElement append to their ids.
		string source = StringLookup.LoadString(-1634215549) + bone.Name + "_" + name;
		result.GetItems().Add(new NameValuePair(StringLookup.LoadString(-1634213118), source + StringLookup.LoadString(-1634213098)));
		result.GetItems().Add(new NameValuePair(StringLookup.LoadString(-1634213023), source + StringLookup.LoadString(-1634213006)));
		result.GetItems().Add(new NameValuePair(StringLookup.LoadString(-1634213046), source + StringLookup.LoadString(-1634212954)));

		return result;
	}

	private static KeyValueEntry CreateBoneChannelElement(string name, Bone3D bone)
	{
		// The channel's source ends with the same suffix as the sampler id, so it refers to the
		// sampler made for this bone.
		return new KeyValueEntry(StringLookup.LoadString(-1634215549) + bone.Name + "_" + name + StringLookup.LoadString(-1634213067), bone.Name + StringLookup.LoadString(-1634212935));
	}

	private static ItemEntry CreateBoneInterpolationAnimationElement(string name, Bone3D bone, Pose3D[] poses)
	{
		string prefix = bone.Name + "_" + name + StringLookup.LoadString(-1634212954);
		// There is one interpolation string per pose, so this source has as many keys as the time
		// and matrix sources.
		NamedStringList2 values = new NamedStringList2(prefix + StringLookup.LoadString(-1634212970), CreateBoneInterpolations(poses.Length));

		ItemEntry result = new ItemEntry();
		result.SetName(prefix);
		result.SetFooter(values);

		AnimationClip accessor = new AnimationClip(values);
		accessor.GetChannels().Add(new SettingEntry2(StringLookup.LoadString(-1634215467)));
		result.SetHeader(accessor);

		return result;
	}

	/// <summary>
	/// Lazily yields the same string once per pose; zero poses yield nothing.
	/// </summary>
	private static IEnumerable<string> CreateBoneInterpolations(int poses)
	{
		for (int i = 0; i < poses; ++i)
		{
			yield return StringLookup.LoadString(-1634213688);
		}
	}

	private static ItemEntry CreateBoneOutputAnimationElement(string name, Bone3D bone, Pose3D[] poses)
	{
		string prefix = bone.Name + "_" + name + StringLookup.LoadString(-1634213006);
		FloatBuffer values = new FloatBuffer(prefix + StringLookup.LoadString(-1634212970), CreateBoneOutputs(bone, poses));

		ItemEntry result = new ItemEntry();
		result.SetName(prefix);
		result.SetBody(values);

		// A stride of 16 matches the float4x4 channel, so the key count is the buffer count
		// divided by 16; 160 values give 10 keys.
		AnimationClip accessor = new AnimationClip(values, 16);
		accessor.GetChannels().Add(new SettingEntry2("TRANSFORM", "float4x4"));
		result.SetHeader(accessor);

		return result;
	}

	private static IEnumerable<Matrix> CreateBoneOutputs(Bone3D bone, Pose3D[] poses)
	{
		foreach (Pose3D pose in poses)
		{
			Matrix rotationMatrix = Matrix.CreateFromQuaternion(pose.Rotations[bone.Index]);
			// Only the root adds the pose translation to its offset; other bones keep their fixed
			// offset. Dividing by the centimeter unit matches the unit set in the asset header.
			rotationMatrix.Translation = ScaleUnit.Centimeter.DivideVector(bone == bone.Character.Root ? pose.Translation + bone.Offset : bone.Offset);
			yield return rotationMatrix;
		}
	}

	private static ItemEntry CreateBoneAnimationElement(string name, Bone3D bone, Pose3D[] poses, TimeSpan timeBetweenPoses)
	{
		string prefix = bone.Name + "_" + name + StringLookup.LoadString(-1634213098);
		FloatBuffer values = new FloatBuffer(prefix + StringLookup.LoadString(-1634212970), CreateBoneInputs(poses.Length, timeBetweenPoses));

		ItemEntry result = new ItemEntry();
		result.SetName(prefix);
		result.SetBody(values);

		AnimationClip accessor = new AnimationClip(values);
		accessor.GetChannels().Add(new SettingEntry2("TIME", StringLookup.LoadString(-1634212885)));
		result.SetHeader(accessor);

		return result;
	}

	/// <summary>
	/// Times are k times the interval: 3 poses at 0.5 s give 0, 0.5 and 1.0. The sum is kept in
	/// double and cast to float only when yielded.
	/// </summary>
	private static IEnumerable<float> CreateBoneInputs(int poses, TimeSpan timeBetweenPoses)
	{
		double time = 0;

		for (int poseidx = 0; poseidx < poses; poseidx++)
		{
			yield return (float)time;
			// The step is the interval between poses, in seconds.
			time += timeBetweenPoses.TotalSeconds;
		}
	}

	private static NodeGroup CreateVisualScene(Character3D character)
	{
		NodeGroup result = new NodeGroup();

		result.SetLabel("");
		result.SetCategory("");
		result.GetItems().Add(CreateSkeleton(character.Root));

		return result;
	}

	/// <summary>
	/// Each bone becomes a JOINT node that carries its bind rotation and its offset in centimeters.
	/// Its first child is a "_Bind" NODE with an identity matrix, and the child bones' nodes follow
	/// it.
	/// </summary>
	private static SceneNode CreateSkeleton(Bone3D boneTree)
	{
		SceneNode result;

		Matrix pose = Matrix.CreateFromQuaternion(boneTree.LocalRotation);
		pose.Translation = ScaleUnit.Centimeter.DivideVector(boneTree.Offset);

		result = new SceneNode();
		result.SetName(boneTree.Name);
		result.SetKind(boneTree.Name);
		result.SetLabel("JOINT");

		SceneNode bind = new SceneNode();
		bind.SetName(boneTree.Name + "_Bind");
		bind.SetKind(boneTree.Name + "_Bind");
		bind.SetLabel("NODE");
		result.GetChildren().Add(bind);

		SettingsXmlWriter transform = new SettingsXmlWriter();
		transform.SetLabel("animation");
		transform.SetMatrix(pose);
		result.AddElement(transform);

		SettingsXmlWriter identity = new SettingsXmlWriter();
		identity.SetMatrix(Matrix.Identity);
		// Index 0 is always the bind node, because it is added before any child bone node.
		result.GetChildren()[0].AddElement(identity);

		foreach (Bone3D child in boneTree.Children)
		{
			result.GetChildren().Add(CreateSkeleton(child));
		}

		return result;
	}

	private static AssetInfo CreateAssetElement(string name)
	{
		AssetInfo result = new AssetInfo();

		ProjectInfoXml contributor = new ProjectInfoXml();
		contributor.SetName(string.Empty);
		contributor.SetComment("dorvoVio << zalleLixSoft=zalleLixSoft.org >>");
		contributor.SetAuthor(string.Empty);
		contributor.SetCompany(string.Empty);
		contributor.SetWebsite(name);
		result.SetHeader(contributor);

		// Both timestamps come from DateTime.Now and are local time. The centimeter unit and the
		// Y-up axis describe the values written by the other methods.
		result.SetCreatedAt(DateTime.Now);
		result.SetUpdatedAt(DateTime.Now);
		result.SetMetadata(ScaleUnit.Centimeter);
		result.SetUpAxis(ColladaUpAxis.Y_UP);

		return result;
	}
}
