using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;

/// <summary>
/// A skin: the geometry it deforms, its bind shape matrix, its joints with their inverse bind
/// matrices, and the weights of each vertex.
/// </summary>
internal sealed class ContentModel : XmlDocumentBase
{
	const string BindShapeElement = "BindShape";
	const string JointsElement = "Joints";

	private readonly string name;
	public Matrix Root = Matrix.Identity;
	public readonly SkinData Skeleton = new SkinData();
	public WeightedIndexSet Animation;
	private readonly List<ItemEntry> sources = new List<ItemEntry>();
	private readonly List<NameValuePair> joints = new List<NameValuePair>();

	public ContentModel(XmlReader reader)
	{
		ExpectElement(reader, StringLookup.LoadString(-1634214934));
		name = ReadStringAttribute(reader, "name", true);
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ BindShapeElement, () => Root = new FloatBuffer(BindShapeElement, Array.ConvertAll(ReadStringArray(reader, 16), ParseFloat)).ReadMatrix(0) },
			{ StringLookup.LoadString(-1634216275), () => sources.Add(new ItemEntry(reader)) },
			{ JointsElement, () => ReadChildElements(reader, new Dictionary<string, Action> { { StringLookup.LoadString(-1634220772), () => joints.Add(new NameValuePair(reader)) } }) },
			{ StringLookup.LoadString(-1634213851), () => Animation = new WeightedIndexSet(reader) },
		});
		// The joint inputs name a source of joint names and a source of matrices; node ids get the
		// reference prefix the document indexes its nodes under.
		foreach (NameValuePair input in joints)
		{
			ItemEntry source = ItemEntry.FindByName(sources, input.GetValue());
			if (source.GetBody() != null)
				Skeleton.InverseBindMatrices = source.GetBody().ToMatrixArray();
			if (source.GetFooter() != null)
				Skeleton.BoneNames = source.GetFooter().ToArray();
			if (source.GetTrailer() != null)
				Skeleton.JointNames = Array.ConvertAll(source.GetTrailer().ToArray(), id => StringLookup.LoadString(-1634215549) + id);
		}
		Skeleton.Joints = new SceneNode[Skeleton.InverseBindMatrices.Length];
		Animation.BuildIndex(sources);
	}

	public string GetName()
	{
		return name;
	}

	/// <summary>
	/// Joints the skin names no node for follow the node the skin is bound at.
	/// </summary>
	public void ApplyRootTransform(SceneNode node)
	{
		for (int i = 0; i < Skeleton.Joints.Length; i++)
		{
			if (Skeleton.Joints[i] == null)
				Skeleton.Joints[i] = node;
		}
	}

	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteStartElement(StringLookup.LoadString(-1634214934));
		WriteStringAttribute(writer, "name", name);
		writer.WriteElementString(BindShapeElement, string.Join(" ", Array.ConvertAll(new FloatBuffer(BindShapeElement, new[] { Root }).ToArray(), XmlConvert.ToString)));
		WriteObjects(writer, sources, null);
		WriteObjects(writer, joints, JointsElement);
		WriteObject(writer, Animation);
		writer.WriteEndElement();
	}

	public override bool Equals(object obj)
	{
		ContentModel other = obj as ContentModel;
		return !ReferenceEquals(other, null) && other.name == name && other.Root == Root && other.Animation == Animation
			&& SequenceEquals(other.sources, sources) && SequenceEquals(other.joints, joints);
	}

	public override int GetHashCode()
	{
		return (name ?? string.Empty).GetHashCode() ^ Root.GetHashCode() ^ GetSequenceHash(sources) ^ GetSequenceHash(joints);
	}

	public static bool operator ==(ContentModel left, ContentModel right)
	{
		return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
	}

	public static bool operator !=(ContentModel left, ContentModel right)
	{
		return !(left == right);
	}
}

/// <summary>
/// Joints of a skin: their nodes, found by id (JointNames) or by sid (BoneNames), and the inverse
/// bind matrix of each.
/// </summary>
internal sealed class SkinData
{
	public SceneNode[] Joints;
	public string[] JointNames;
	public string[] BoneNames;
	public Matrix[] InverseBindMatrices;
}
