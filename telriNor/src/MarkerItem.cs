using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A line item: two indexed vertices per line. Lines bound no surface, so it gives no triangles.
/// </summary>
internal sealed class MarkerItem : ItemBase
{
	public MarkerItem(System.Xml.XmlReader reader) : base(reader)
	{
	}

	public override string GetElementName()
	{
		return StringLookup.dun(-1634213600);
	}

	protected override int GetIndexCount()
	{
		return GetChildren().Count * 2 * GetPrimitiveCount();
	}

	public override void Build(IList<ItemEntry> entries, IList<ItemGroup2> groups)
	{
		Vertices = new VertexPositionNormalTexture[0];
	}

	public override void ApplyPose(ContentModel model)
	{
	}

	public override void Prepare()
	{
		BoneIndices = new int[0][];
		BoneWeights = new float[0][];
	}
}
