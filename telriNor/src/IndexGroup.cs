using System.Collections.Generic;
using System.Xml;

/// <summary>
/// A list of indices held as the text of one element, as many as its owner expects.
/// </summary>
internal sealed class IndexGroup : XmlDocumentBase
{
	private readonly string elementName;
	public readonly IList<int> Indices;

	public IndexGroup(XmlReader reader, int count)
	{
		elementName = reader.Name;
		Indices = ReadIntArray(reader, count);
	}

	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteElementString(elementName, string.Join(" ", Indices));
	}

	public override bool Equals(object obj)
	{
		IndexGroup other = obj as IndexGroup;
		return !ReferenceEquals(other, null) && SequenceEquals(other.Indices, Indices);
	}

	public override int GetHashCode()
	{
		return GetSequenceHash(Indices);
	}
}
