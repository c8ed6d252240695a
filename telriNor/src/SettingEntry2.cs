/*
 * Immutable pair of strings tied to an XML "Value" element. The "value" attribute is held as the
 * name and the optional "type" attribute as the value. Equality and hashing use both strings, and
 * GetKeyType maps the name to a numeric code.
 */
using System;
using System.Xml;

internal sealed class SettingEntry2 : XmlDocumentBase {
  private readonly string valueText;
  private readonly string keyText;

  public SettingEntry2(string value, string valueType = null) {
    if (string.IsNullOrEmpty(value)) {
      throw new ArgumentNullException("value");
    }

    // The parameters cross over: the first one becomes the name (keyText) and valueType becomes
    // what GetValue returns. WriteXml writes them back to "value" and "type" respectively.
    this.valueText = valueType;
    this.keyText = value;
  }

  public SettingEntry2(XmlReader reader) {
    if (reader == null) {
      throw new ArgumentNullException("reader");
    }

    XmlDocumentBase.ExpectElement(reader, "Value"); // check if current node is correct
    this.valueText = XmlDocumentBase.ReadStringAttribute(reader, "type", false);
    this.keyText = XmlDocumentBase.ReadStringAttribute(reader, "value", true);
    // Skip moves the reader past the whole element, children included, so the caller resumes at
    // the next sibling node.
    reader.Skip();
  }

  public override void WriteXml(XmlWriter writer) {
    if (writer == null) {
      throw new ArgumentNullException("writer");
    }

    writer.WriteStartElement("Value");
    XmlDocumentBase.WriteStringAttribute(writer, "type", this.GetValue());
    XmlDocumentBase.WriteStringAttribute(writer, "value", this.GetName());
    writer.WriteEndElement();
  }

  public string GetValue() {
    return this.valueText;
  }

  public string GetName() {
    return this.keyText;
  }

  public override bool Equals(object obj) {
    SettingEntry2 other = obj as SettingEntry2;
    if (ReferenceEquals(other, null)) {
      return false;
    }
    return other.GetValue() == this.GetValue() && other.GetName() == this.GetName();
  }

  public override int GetHashCode() {
    string type = this.GetValue();
    if (type == null) {
      type = string.Empty;
    }
    // Only the type is replaced by an empty string when null; the name is hashed directly.
    return this.GetName().GetHashCode() ^ type.GetHashCode();
  }

  public static bool operator ==(SettingEntry2 lhs, SettingEntry2 rhs) {
    if (ReferenceEquals(lhs, null)) {
      return ReferenceEquals(rhs, null);
    }
    return lhs.Equals(rhs);
  }

  public static bool operator !=(SettingEntry2 lhs, SettingEntry2 rhs) {
    return !(lhs == rhs);
  }

  public int GetKeyType() {
    return ParseKeyType(this.keyText);
  }

  /// <summary>
  /// Accepts exactly two names: "xsi:true" gives 1 and "xsi:nil" gives 16. Any other string,
  /// including null, throws NotSupportedException.
  /// </summary>
  public static int ParseKeyType(string value) {
    switch (value) {
    case "xsi:true":
      return 1;
    case "xsi:nil":
      return 16;
    default:
      throw new NotSupportedException("Unexpected attribute value.");
    }
  }
}
