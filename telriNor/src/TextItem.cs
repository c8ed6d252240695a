using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class TextItem : ItemBase
{
	public TextItem(System.Xml.XmlReader reader) : base(reader)
	{
	}

	public override string GetElementName()
	{
		return StringLookup.LoadString(-1634212159);
	}

	public IList<int> GetBoneIndices()
	{
		return Bones[0].Indices;
	}

	protected override int GetIndexCount()
	{
		// This is the number of slots GetIndex can address: children times GetPrimitiveCount() * 3
		// vertices. For example, 3 children and a version of 10 give 90.
		return GetChildren().Count * 3 * GetPrimitiveCount();
	}

	private int GetIndex(int channel, int vertex)
	{
		IList<int> indices = Bones[0].Indices;
		// Indices are interleaved per vertex, with one slot per child entry. With 3 children,
		// channel 1 of vertex 5 is at 5*3 + 1 = 16.
		return indices[vertex * GetChildren().Count + channel];
	}

	private void AssignBoneWeights(int[][] boneIndices, float[][] boneWeights)
	{
		BoneIndices = new int[Vertices.Length][];
		BoneWeights = new float[Vertices.Length][];
		for (int i = 0; i < Vertices.Length; i++)
		{
			// WeightInputOffset holds the channel recorded in Build, so Build must run first. Weights
			// are looked up by that channel's source index, not by vertex.
			int index = GetIndex(WeightInputOffset, i);
			BoneIndices[i] = boneIndices[index];
			BoneWeights[i] = boneWeights[index];
		}
	}

	public override void ApplyPose(ContentModel model)
	{
		// Weights are reassigned from the model on every call, before blending.
		AssignBoneWeights(model.Animation.Indices, model.Animation.Weights);
		for (int i = 0; i < Vertices.Length; i++)
		{
			int[] indices = BoneIndices[i];
			float[] weights = BoneWeights[i];
			BlendVertex(model, ref Vertices[i], indices, weights);
		}
	}

	private void EnsureDefaultWeights()
	{
		// Runs only when no indices have been assigned. Each vertex then binds to bone index 0
		// with weight 1, so it follows that single bone.
		if (BoneIndices == null)
		{
			BoneIndices = new int[Vertices.Length][];
			BoneWeights = new float[Vertices.Length][];
			for (int i = 0; i < Vertices.Length; i++)
			{
				BoneIndices[i] = new int[1];
				BoneWeights[i] = new float[] { 1f };
			}
		}
	}

	public override void Prepare()
	{
		EnsureDefaultWeights();
	}

	public override void Build(IList<ItemEntry> entries, IList<ItemGroup2> groups)
	{
		Vertices = new VertexPositionNormalTexture[GetPrimitiveCount() * 3];
		// Entries are applied in child order, so a later entry for the same attribute overwrites
		// an earlier one.
		foreach (SettingEntry entry in GetChildren())
		{
			if (entry.GetName() == StringLookup.LoadString(-1634213451))
			{
				// Records this entry's channel for AssignBoneWeights.
				WeightInputOffset = entry.GetIndex();
				ItemGroup2 group = ItemGroup2.FindByName(groups, entry.GetLabel());
				Positions = group.Vertices;
				Normals = group.Normals;
				TextureCoords = group.TexCoords;
				for (int i = 0; i < GetPrimitiveCount() * 3; i++)
				{
					int index = GetIndex(entry.GetIndex(), i);
					// If the group lacks an attribute, that vertex field keeps its default or
					// whatever an earlier entry wrote.
					if (group.Vertices != null)
					{
						Vertices[i].Position = group.Vertices[index];
					}
					if (group.Normals != null)
					{
						Vertices[i].Normal = group.Normals[index];
					}
					if (group.TexCoords != null)
					{
						Vertices[i].TextureCoordinate = group.TexCoords[index];
					}
				}
			}
			else if (entry.GetName() == StringLookup.LoadString(-1634213498))
			{
				ItemEntry item = ItemEntry.FindByName(entries, entry.GetLabel());
				Positions = item.GetBody().ToVector3Array();
				for (int i = 0; i < GetPrimitiveCount() * 3; i++)
				{
					int index = GetIndex(entry.GetIndex(), i);
					Vertices[i].Position = Positions[index];
				}
			}
			else if (entry.GetName() == StringLookup.LoadString(-1634213495))
			{
				ItemEntry item = ItemEntry.FindByName(entries, entry.GetLabel());
				Normals = item.GetBody().ToVector3Array();
				for (int i = 0; i < GetPrimitiveCount() * 3; i++)
				{
					int index = GetIndex(entry.GetIndex(), i);
					Vertices[i].Normal = Normals[index];
				}
			}
			else if (entry.GetName() == StringLookup.LoadString(-1634213478))
			{
				ItemEntry item = ItemEntry.FindByName(entries, entry.GetLabel());
				TextureCoords = item.GetBody().ToVector2Array();
				for (int i = 0; i < GetPrimitiveCount() * 3; i++)
				{
					int index = GetIndex(entry.GetIndex(), i);
					Vertices[i].TextureCoordinate = TextureCoords[index];
				}
			}
		}
	}
}
