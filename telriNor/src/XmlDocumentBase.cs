using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

/// <summary>
/// Base for settings read from and written to XML. Subclasses must supply value equality and a
/// matching hash.
/// </summary>
internal abstract class XmlDocumentBase
{
	/// <summary>
	/// Shared by all documents. Raised after each child element that has a handler has been read.
	/// </summary>
	public static Action Changed;

	public abstract void WriteXml(XmlWriter writer);

	public abstract override bool Equals(object obj);

	public abstract override int GetHashCode();

	public static char[] WhitespaceChars = new char[] { ' ', '\t', '\r', '\n' };

	protected static void RaiseChanged()
	{
		if (Changed != null)
		{
			Changed();
		}
	}

	public override string ToString()
	{
		using (StringWriter text = new StringWriter())
		{
			using (XmlTextWriter writer = new XmlTextWriter(text))
			{
				writer.Formatting = Formatting.Indented;
				this.WriteXml(writer);
				writer.Flush();
				return text.ToString();
			}
		}
	}

	protected static void ExpectElement(XmlReader reader, string name)
	{
		if (reader.NodeType != XmlNodeType.Element || reader.Name != name)
		{
			// Reports a wrong element as ArgumentException, not XmlException.
			throw new ArgumentException(string.Format(StringLookup.LoadString(-1634212763), name), StringLookup.LoadString(-1634215541));
		}
	}

	protected static string ReadStringAttribute(XmlReader reader, string name, bool required)
	{
		if (reader.MoveToAttribute(name))
		{
			return reader.Value;
		}
		if (required)
		{
			// Returns from an attribute to its element so that the message names the element.
			if (reader.NodeType != XmlNodeType.Element)
			{
				reader.MoveToElement();
			}
			throw new XmlException(string.Format(StringLookup.LoadString(-1634212740), name, reader.Name));
		}
		return null;
	}

	protected static int ReadIntAttribute(XmlReader reader, string name, int? defaultValue)
	{
		if (reader.MoveToAttribute(name))
		{
			// A default is used only when the attribute is absent. Malformed text still throws.
			return XmlConvert.ToInt32(reader.Value);
		}
		if (!defaultValue.HasValue)
		{
			if (reader.NodeType != XmlNodeType.Element)
			{
				reader.MoveToElement();
			}
			throw new XmlException(string.Format(StringLookup.LoadString(-1634212740), name, reader.Name));
		}
		return defaultValue.Value;
	}

	protected static float ReadFloatAttribute(XmlReader reader, string name, float? defaultValue)
	{
		if (reader.MoveToAttribute(name))
		{
			return XmlConvert.ToSingle(reader.Value);
		}
		if (!defaultValue.HasValue)
		{
			if (reader.NodeType != XmlNodeType.Element)
			{
				reader.MoveToElement();
			}
			throw new XmlException(string.Format(StringLookup.LoadString(-1634212740), name, reader.Name));
		}
		return defaultValue.Value;
	}

	/// <summary>
	/// Hands each child element to the handler registered under its name. A handler must consume
	/// its whole element, because the loop continues without advancing. Unknown elements are
	/// skipped. Text and comments are passed over. Returns after consuming the parent's end tag. An
	/// empty element is skipped whole.
	/// </summary>
	protected static void ReadChildElements(XmlReader reader, IDictionary<string, Action> handlers)
	{
		reader.MoveToElement();
		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}
		reader.Read();
		ForEachChild(reader, handlers);
		if (reader.NodeType == XmlNodeType.EndElement)
		{
			reader.ReadEndElement();
		}
	}

	/// <summary>
	/// Reads a value element: a child element holding the value as its text. The values of an
	/// element are its first children, in the order WriteValueElement wrote them; the first read
	/// steps into the element, and each read leaves the reader on the node after the value.
	/// </summary>
	protected static string ReadStringValue(XmlReader reader, string name, bool required)
	{
		string elementName = XmlConvert.EncodeLocalName(name);
		reader.MoveToElement();
		if (reader.NodeType == XmlNodeType.Element && reader.Name != elementName && !reader.IsEmptyElement)
		{
			reader.Read();
			reader.MoveToContent();
		}
		if (reader.NodeType == XmlNodeType.Element && reader.Name == elementName)
		{
			string value = reader.ReadElementContentAsString();
			reader.MoveToContent();
			return value;
		}
		if (required)
		{
			throw new XmlException(string.Format(StringLookup.LoadString(-1634212740), name, reader.Name));
		}
		return null;
	}

	/// <summary>
	/// Hands each child element from the reader's position (after the values, or inside the
	/// element) up to the end of the element being read to the handler registered under its name,
	/// and skips the others. The reader stays on the end tag, so the caller's Skip moves past the
	/// whole element.
	/// </summary>
	protected static void ForEachChild(XmlReader reader, IDictionary<string, Action> handlers)
	{
		reader.MoveToContent();
		while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
		{
			Action handler;
			if (reader.NodeType == XmlNodeType.Element && handlers.TryGetValue(reader.Name, out handler))
			{
				handler();
				RaiseChanged();
			}
			else
			{
				reader.Skip();
			}
			reader.MoveToContent();
		}
	}

	protected static string[] ReadStringArray(XmlReader reader, int count)
	{
		reader.MoveToContent();
		// Consumes the element. Splitting on whitespace with empty parts removed turns " 1 2\n3 "
		// into 3 parts. An empty element gives 0 parts, which passes only when count is 0.
		string content = reader.ReadElementContentAsString() ?? string.Empty;
		string[] parts = content.Split(WhitespaceChars, StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length != count)
		{
			throw new XmlException(string.Format(StringLookup.LoadString(-1634212700), count, parts.Length));
		}
		return parts;
	}

	protected static int[] ReadIntArray(XmlReader reader, int count)
	{
		string[] parts = ReadStringArray(reader, count);
		int[] values = new int[parts.Length];
		for (int i = 0; i < values.Length; i++)
		{
			values[i] = ParseInt(parts[i].Trim());
		}
		return values;
	}

	protected static void WriteStringAttribute(XmlWriter writer, string name, string value)
	{
		// A null value writes no attribute. ReadStringAttribute returns null when the attribute is
		// absent, so null survives a round trip.
		if (value != null)
		{
			writer.WriteAttributeString(name, value);
		}
	}

	/// <summary>
	/// Writes the value as the text of a child element, which ReadStringValue reads back. The name
	/// is encoded as an XML name (a space becomes _x0020_). The element is written even for a null
	/// value, so the values keep their order.
	/// </summary>
	protected static void WriteValueElement(XmlWriter writer, string name, string value)
	{
		writer.WriteElementString(XmlConvert.EncodeLocalName(name), value);
	}

	protected static void WriteIntAttribute(XmlWriter writer, string name, int value)
	{
		writer.WriteAttributeString(name, XmlConvert.ToString(value));
	}

	protected static void WriteFloatAttribute(XmlWriter writer, string name, float value)
	{
		writer.WriteAttributeString(name, XmlConvert.ToString(value));
	}

	protected static void WriteObject(XmlWriter writer, XmlDocumentBase item)
	{
		if (item != null)
		{
			item.WriteXml(writer);
		}
	}

	protected static void WriteObjects<T>(XmlWriter writer, IEnumerable<T> items, string elementName) where T : XmlDocumentBase
	{
		// A null or empty name writes the items with no wrapping element.
		if (!string.IsNullOrEmpty(elementName))
		{
			writer.WriteStartElement(elementName);
		}
		foreach (T item in items)
		{
			item.WriteXml(writer);
		}
		if (!string.IsNullOrEmpty(elementName))
		{
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// Two nulls are equal and null against non-null is not. Otherwise the sequences must have the
	/// same length and pairwise Equals.
	/// </summary>
	protected static bool SequenceEquals<T>(IEnumerable<T> first, IEnumerable<T> second)
	{
		if (ReferenceEquals(first, null))
		{
			return ReferenceEquals(second, null);
		}
		if (ReferenceEquals(second, null))
		{
			return false;
		}
		IEnumerator<T> left = first.GetEnumerator();
		IEnumerator<T> right = second.GetEnumerator();
		while (left.MoveNext())
		{
			if (!right.MoveNext())
			{
				return false;
			}
			T a = left.Current;
			T b = right.Current;
			if (ReferenceEquals(a, null))
			{
				if (!ReferenceEquals(b, null))
				{
					return false;
				}
			}
			else if (!a.Equals(b))
			{
				return false;
			}
		}
		return !right.MoveNext();
	}

	/// <summary>
	/// XOR makes the hash ignore order and null items. Equal pairs cancel, so [a, a] hashes to 0,
	/// the same as an empty sequence.
	/// </summary>
	protected static int GetSequenceHash<T>(IEnumerable<T> items)
	{
		if (ReferenceEquals(items, null))
		{
			return 0;
		}
		int hash = 0;
		foreach (T item in items)
		{
			if (ReferenceEquals(item, null))
			{
				continue;
			}
			hash ^= item.GetHashCode();
		}
		return hash;
	}

	protected static float ParseFloat(string text)
	{
		// Invariant culture, so "1.5" parses the same under any system locale.
		return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
	}

	protected static int ParseInt(string text)
	{
		return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat);
	}
}
