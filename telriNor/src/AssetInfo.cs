/*
 * Holds COLLADA asset metadata (header, creation and update times, up axis and a scale unit) and
 * converts it to and from XML. Writing emits one wrapping element holding the header, the two
 * timestamps, the up axis and the metadata, in that order, and skips any null child. Reading
 * checks the wrapping element, then hands each child element to a handler chosen by its name. The
 * handlers live on a small state object that reads from the shared reader and stores each result
 * through the owner's setters. A file with no up-axis child keeps the Y_UP default.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation.ImportExport.ColladaObjectModel;

internal sealed partial class AssetInfo : XmlDocumentBase
{
	/// <summary>
	/// Date and time of creation.
	/// </summary>
	DateTime createdAt;
	/// <summary>
	/// Date and time of the last update.
	/// </summary>
	DateTime updatedAt;
	ScaleUnit metadata;
	/// <summary>
	/// UpAxis used to export.
	/// </summary>
	ColladaUpAxis upAxis;
	ProjectInfoXml header;

	/// <summary>
	/// COLLADA's default up axis, kept when a file names none.
	/// </summary>
	public AssetInfo()
	{
		SetUpAxis(ColladaUpAxis.Y_UP);
	}

	/// <summary>
	/// Date and time of creation.
	/// </summary>
	public DateTime GetCreatedAt()
	{
		return createdAt;
	}

	public void SetCreatedAt(DateTime value)
	{
		createdAt = value;
	}

	/// <summary>
	/// Date and time of the last update.
	/// </summary>
	public DateTime GetUpdatedAt()
	{
		return updatedAt;
	}

	public void SetUpdatedAt(DateTime value)
	{
		updatedAt = value;
	}

	public ScaleUnit GetMetadata()
	{
		return metadata;
	}

	public void SetMetadata(ScaleUnit value)
	{
		metadata = value;
	}

	public ColladaUpAxis GetUpAxis()
	{
		return upAxis;
	}

	public void SetUpAxis(ColladaUpAxis value)
	{
		upAxis = value;
	}

	public ProjectInfoXml GetHeader()
	{
		return header;
	}

	public void SetHeader(ProjectInfoXml value)
	{
		header = value;
	}

	/// <summary>
	/// Writes raw XML to a given writer.
	/// </summary>
	/// <param name="writer">Writer to write to.</param>
	public override void WriteXml(XmlWriter writer)
	{
		if (writer == null)
			throw new ArgumentNullException(StringLookup.LoadString(-1634215426));

		writer.WriteStartElement(StringLookup.LoadString(-1634215854));

		if (GetHeader() != null)
			GetHeader().WriteXml(writer);

		// RoundtripKind keeps the DateTimeKind: a UTC time is written with a Z suffix, a local
		// time with its offset, and an unspecified time with neither.
		writer.WriteElementString(StringLookup.LoadString(-1634215770), XmlConvert.ToString(GetCreatedAt(), XmlDateTimeSerializationMode.RoundtripKind));
		writer.WriteElementString(StringLookup.LoadString(-1634215768), XmlConvert.ToString(GetUpdatedAt(), XmlDateTimeSerializationMode.RoundtripKind));
		// The enum member name is written as is; ParseUpAxis reads it back ignoring case.
		writer.WriteElementString(StringLookup.LoadString(-1634215749), GetUpAxis().ToString());

		if (GetMetadata() != null)
			GetMetadata().WriteXml(writer);

		writer.WriteEndElement();
	}

	#region internal xml serialization
	/// <summary>
	/// Reads the element and its children from the given reader.
	/// </summary>
	/// <param name="reader">XmlReader to read from.</param>
	public AssetInfo(XmlReader reader) : this()
	{
		// Chaining to this() runs before this body, so the up axis already holds Y_UP when the
		// handlers start.
		AssetReaderState state = new AssetReaderState();
		state.reader = reader;
		state.owner = this;
		if (state.reader == null)
			throw new ArgumentNullException(StringLookup.LoadString(-1634215541));

		XmlDocumentBase.ExpectElement(state.reader, StringLookup.LoadString(-1634215854));

		// Handlers are keyed by child element name; each one reads its element from the shared
		// reader and stores the result on this instance.
		Dictionary<string, Action> handlers = new Dictionary<string, Action>();
		handlers.Add(StringLookup.LoadString(-1634215770), state.ReadCreatedAt);
		handlers.Add(StringLookup.LoadString(-1634215768), state.ReadUpdatedAt);
		handlers.Add(StringLookup.LoadString(-1634215749), state.ReadUpAxis);
		handlers.Add(StringLookup.LoadString(-1634215795), state.ReadMetadata);
		handlers.Add(StringLookup.LoadString(-1634215792), state.ReadHeader);
		XmlDocumentBase.ReadChildElements(state.reader, handlers);
	}

	static ColladaUpAxis ParseUpAxis(XmlReader reader)
	{
		// Surrounding whitespace is trimmed, so " y_up " matches Y_UP. Blank content raises
		// XmlException, and a name that is not a ColladaUpAxis member makes Enum.Parse throw
		// ArgumentException.
		string t = reader.ReadElementContentAsString();
		if (t != null)
			t = t.Trim();
		if (string.IsNullOrEmpty(t))
			throw new XmlException();
		return (ColladaUpAxis)Enum.Parse(typeof(ColladaUpAxis), t, true);
	}

	public override bool Equals(object obj)
	{
		AssetInfo other = obj as AssetInfo;
		if (ReferenceEquals(other, null))
			return false;
		return other.header == header && other.createdAt == createdAt && other.updatedAt == updatedAt && other.metadata == metadata && other.upAxis == upAxis;
	}

	public override int GetHashCode()
	{
		// Uses the same five fields as Equals, with 0 in place of a hash for a null header or
		// metadata.
		return (header == null ? 0 : header.GetHashCode()) ^ createdAt.GetHashCode() ^ updatedAt.GetHashCode() ^ (metadata == null ? 0 : metadata.GetHashCode()) ^ (int)upAxis;
	}

	public static bool operator ==(AssetInfo a, AssetInfo b)
	{
		// Two nulls are equal, and a null on the left equals only a null on the right. A null on
		// the right makes Equals return false.
		if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
		return a.Equals(b);
	}

	public static bool operator !=(AssetInfo a, AssetInfo b)
	{
		return !(a == b);
	}
	#endregion

	private sealed class AssetReaderState
	{
		public AssetInfo owner;
		public XmlReader reader;

		public void ReadCreatedAt()
		{
			owner.SetCreatedAt(reader.ReadElementContentAsDateTime());
		}

		public void ReadUpdatedAt()
		{
			owner.SetUpdatedAt(reader.ReadElementContentAsDateTime());
		}

		public void ReadUpAxis()
		{
			owner.SetUpAxis(AssetInfo.ParseUpAxis(reader));
		}

		public void ReadMetadata()
		{
			owner.SetMetadata(new ScaleUnit(reader));
		}

		public void ReadHeader()
		{
			owner.SetHeader(new ProjectInfoXml(reader));
		}
	}
}

internal sealed class DebugTrace
{
	/// <summary>
	/// The Conditional attribute drops calls to Log from builds that do not define DEBUG. Where
	/// calls are kept, they do nothing because the body is empty.
	/// </summary>
	[System.Diagnostics.Conditional("DEBUG")]
	public static void Log(string method)
	{
	}
}
