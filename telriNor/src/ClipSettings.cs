/*
 * Reads an element's mapping children into Mappings and writes them back under the same element
 * name. Equality and hashing look only at Mappings.
 */
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Material bindings of an instance: its mapping children. It is written back under the element
/// name it was read from.
/// </summary>
internal sealed class ClipSettings : XmlDocumentBase
{
	private readonly string elementName;
	public readonly List<MetadataEntry> Mappings = new List<MetadataEntry>();

	public ClipSettings(XmlReader reader)
	{
		// Captured before the children are read, so WriteXml reuses the exact name the reader was
		// on.
		elementName = reader.Name;
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634215723), () => Mappings.Add(new MetadataEntry(reader)) }
		});
	}

	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteStartElement(elementName);
		WriteObjects(writer, Mappings, null);
		writer.WriteEndElement();
	}

	public override bool Equals(object obj)
	{
		ClipSettings other = obj as ClipSettings;
		// Instances read from differently named elements still compare equal when their mappings
		// match.
		return !ReferenceEquals(other, null) && SequenceEquals(other.Mappings, Mappings);
	}

	public override int GetHashCode()
	{
		return GetSequenceHash(Mappings);
	}

	public static bool operator ==(ClipSettings left, ClipSettings right)
	{
		return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
	}

	public static bool operator !=(ClipSettings left, ClipSettings right)
	{
		return !(left == right);
	}
}
