/// <summary>
/// Reference to content parts, identified by a label and a key.
/// </summary>
internal sealed class ContentReference : XmlDocumentBase
{
	/// <summary>
	/// The parts.
	/// </summary>
	public TrackDocument Parts;

	/// <summary>
	/// The label.
	/// </summary>
	string label;

	/// <summary>
	/// The key.
	/// </summary>
	string key;

	/// <summary>
	/// Initializes a new instance of the ContentReference class.
	/// </summary>
	/// 
	/// <param name="reader">The reader.</param>
	/// 
	/// <exception cref="T:System.ArgumentNullException">Thrown when one or more required arguments are null.</exception>
	public ContentReference(System.Xml.XmlReader reader)
	{
		#region Contracts

		// A null reader fails here, before any XML is read.
		if (reader == null)
			throw new System.ArgumentNullException("reader");

		#endregion

		// The element must be checked before its attributes are read, because the attribute reads
		// work on the current node.
		XmlDocumentBase.ExpectElement(reader, "ClipDescriptor");

		SetLabel(XmlDocumentBase.ReadStringAttribute(reader, "nameSuffix", false));
		SetKey(XmlDocumentBase.ReadStringAttribute(reader, "overrideName", false));

		// Only the last "Actions" child is kept if there are several. Parts stays null when there
		// is none.
		XmlDocumentBase.ReadChildElements(
			reader,
			new System.Collections.Generic.Dictionary<string, System.Action>
			{
				{ "Actions", delegate { Parts = new TrackDocument(reader); } },
			});
	}

	/// <summary>
	/// Gets the label.
	/// </summary>
	/// 
	/// <returns>The label.</returns>
	public string GetLabel()
	{
		return label;
	}

	/// <summary>
	/// Sets the label.
	/// </summary>
	/// 
	/// <param name="value">The label.</param>
	public void SetLabel(string value)
	{
		label = value;
	}

	/// <summary>
	/// Gets the key.
	/// </summary>
	/// 
	/// <returns>The key.</returns>
	public string GetKey()
	{
		return key;
	}

	/// <summary>
	/// Sets the key.
	/// </summary>
	/// 
	/// <param name="value">The key.</param>
	public void SetKey(string value)
	{
		key = value;
	}

	/// <summary>
	/// Applies the specified transform to all items of the parts.
	/// </summary>
	/// 
	/// <param name="transform">The transform.</param>
	public void ApplyTransform(Microsoft.Xna.Framework.Matrix transform)
	{
		// Parts is null when no "Actions" child was read, so nothing is transformed then.
		if (Parts != null)
		{
			// Each item is changed in place. No copies are made.
			foreach (ItemBase item in Parts.GetItems())
				item.TransformVertices(transform);
		}
	}

	/// <summary>
	/// Finds the reference whose prefixed label equals the specified label.
	/// </summary>
	/// 
	/// <param name="references">The references to search.</param>
	/// <param name="label">The label to look for.</param>
	/// 
	/// <returns>The matching reference, or null if there is none.</returns>
	public static ContentReference FindByLabel(System.Collections.Generic.IList<ContentReference> references, string label)
	{
		// A null list throws when the loop starts. The first match wins, so duplicate labels hide
		// the later references.
		foreach (ContentReference reference in references)
		{
			// The stored label gets a looked-up prefix before the comparison. A null label
			// concatenates as nothing, so it matches only the bare prefix.
			if (StringLookup.LoadString(-1634215549) + reference.GetLabel() == label)
				return reference;
		}

		return null;
	}

	/// <summary>
	/// Serializes this object to the specified XML writer.
	/// </summary>
	/// 
	/// <param name="writer">The XML writer to write the XML code.</param>
	/// 
	/// <exception cref="T:System.ArgumentNullException">Thrown when one or more required arguments are null.</exception>
	public override void WriteXml(System.Xml.XmlWriter writer)
	{
		#region Contracts

		if (writer == null)
			throw new System.ArgumentNullException("writer");

		#endregion

		// The element and attribute names mirror the ones read in the constructor, so written
		// output can be read back.
		writer.WriteStartElement("ClipDescriptor");

		XmlDocumentBase.WriteStringAttribute(writer, "nameSuffix", GetLabel());
		XmlDocumentBase.WriteStringAttribute(writer, "overrideName", GetKey());

		XmlDocumentBase.WriteObject(writer, Parts);

		writer.WriteEndElement();
	}

	/// <summary>
	/// Determines whether the specified object is equal to the current object.
	/// </summary>
	/// 
	/// <param name="obj">The object to compare with the current object.</param>
	/// 
	/// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
	public override bool Equals(object obj)
	{
		ContentReference value = obj as ContentReference;
		if (object.ReferenceEquals(value, null)) return false;

		// The "as" cast returns null for other types and for null, so both compare unequal here.
		return
			value.GetLabel() == GetLabel() &&
			value.GetKey() == GetKey() &&
			value.Parts == Parts;
	}

	/// <summary>
	/// Serves as a hash function for a particular type.
	/// </summary>
	/// 
	/// <returns>A hash code for the current object.</returns>
	public override int GetHashCode()
	{
		// A null label or key hashes like an empty string, so equal objects still hash alike.
		// Because the parts are combined with XOR, swapping label and key gives the same hash.
		return (GetLabel() != null ? GetLabel() : string.Empty).GetHashCode() ^
			(GetKey() != null ? GetKey() : string.Empty).GetHashCode() ^
			(Parts != null ? Parts.GetHashCode() : 0);
	}

	/// <summary>
	/// Determines whether two references are equal.
	/// </summary>
	public static bool operator ==(ContentReference left, ContentReference right)
	{
		// Two nulls are equal. A null left side equals only a null right side.
		if (object.ReferenceEquals(left, null))
			return object.ReferenceEquals(right, null);

		return left.Equals(right);
	}

	/// <summary>
	/// Determines whether two references are not equal.
	/// </summary>
	public static bool operator !=(ContentReference left, ContentReference right)
	{
		return !(left == right);
	}
}
