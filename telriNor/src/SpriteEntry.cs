/// <summary>
/// Sprite entry.
/// </summary>
internal sealed class SpriteEntry : XmlDocumentBase
{
	/// <summary>
	/// The name.
	/// </summary>
	string name;

	/// <summary>
	/// The target settings.
	/// </summary>
	ClipSettings target;

	/// <summary>
	/// The items.
	/// </summary>
	public System.Collections.Generic.List<TextValue> Items = new System.Collections.Generic.List<TextValue>();

	/// <summary>
	/// Initializes a new instance of the SpriteEntry class.
	/// </summary>
	public SpriteEntry()
	{
	}

	/// <summary>
	/// Initializes a new instance of the SpriteEntry class.
	/// </summary>
	/// 
	/// <param name="reader">The reader.</param>
	/// 
	/// <exception cref="T:System.ArgumentNullException">Thrown when one or more required arguments are null.</exception>
	public SpriteEntry(System.Xml.XmlReader reader)
	{
		#region Contracts

		// A null reader fails here, before any XML is read.
		if (reader == null)
			throw new System.ArgumentNullException("reader");

		#endregion

		XmlDocumentBase.ExpectElement(reader, "Skeleton");

		// The name attribute is read with the flag set to true, unlike the attributes of
		// ContentReference.
		SetName(XmlDocumentBase.ReadStringAttribute(reader, "name", true));

		// Each "BoneInfos" child adds one item, in document order. Only the last "BoneTranslator"
		// is kept, and the target stays null if there is none.
		XmlDocumentBase.ReadChildElements(
			reader,
			new System.Collections.Generic.Dictionary<string, System.Action>
			{
				{ "BoneInfos", delegate { Items.Add(new TextValue(reader)); } },
				{ "BoneTranslator", delegate { SetTarget(new ClipSettings(reader)); } },
			});
	}

	/// <summary>
	/// Gets the name.
	/// </summary>
	/// 
	/// <returns>The name.</returns>
	public string GetName()
	{
		return name;
	}

	/// <summary>
	/// Sets the name.
	/// </summary>
	/// 
	/// <param name="value">The name.</param>
	public void SetName(string value)
	{
		name = value;
	}

	/// <summary>
	/// Gets the target settings.
	/// </summary>
	/// 
	/// <returns>The target settings.</returns>
	public ClipSettings GetTarget()
	{
		return target;
	}

	/// <summary>
	/// Sets the target settings.
	/// </summary>
	/// 
	/// <param name="value">The target settings.</param>
	public void SetTarget(ClipSettings value)
	{
		target = value;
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

		writer.WriteStartElement("Skeleton");

		XmlDocumentBase.WriteStringAttribute(writer, "name", GetName());

		// Items are written before the target. The child order matches what the constructor
		// accepts.
		XmlDocumentBase.WriteObjects<TextValue>(writer, Items, null);
		XmlDocumentBase.WriteObject(writer, GetTarget());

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
		SpriteEntry value = obj as SpriteEntry;
		if (object.ReferenceEquals(value, null)) return false;

		// The "as" cast returns null for other types and for null, so both compare unequal here.
		return
			value.GetName() == GetName() &&
			XmlDocumentBase.SequenceEquals<TextValue>(value.Items, Items) &&
			value.GetTarget() == GetTarget();
	}

	/// <summary>
	/// Serves as a hash function for a particular type.
	/// </summary>
	/// 
	/// <returns>A hash code for the current object.</returns>
	public override int GetHashCode()
	{
		// A null name hashes like an empty string. A null target contributes 0.
		return (GetName() != null ? GetName() : string.Empty).GetHashCode() ^
			XmlDocumentBase.GetSequenceHash<TextValue>(Items) ^
			(GetTarget() != null ? GetTarget().GetHashCode() : 0);
	}

	/// <summary>
	/// Determines whether two entries are equal.
	/// </summary>
	public static bool operator ==(SpriteEntry left, SpriteEntry right)
	{
		// Two nulls are equal. A null left side equals only a null right side.
		if (object.ReferenceEquals(left, null))
			return object.ReferenceEquals(right, null);

		return left.Equals(right);
	}

	/// <summary>
	/// Determines whether two entries are not equal.
	/// </summary>
	public static bool operator !=(SpriteEntry left, SpriteEntry right)
	{
		return !(left == right);
	}
}
