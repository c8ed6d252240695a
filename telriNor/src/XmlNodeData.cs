/*
 * Wraps a single string value stored as an attribute of one XML element, with value-based equality
 * and null-safe operators.
 */
using System;
using System.Xml;

internal sealed class XmlNodeData : XmlDocumentBase
{
    private string value;

    public XmlNodeData(XmlReader reader)
    {
        ExpectElement(reader, StringLookup.LoadString(-1634212337));
        SetValue(ReadStringAttribute(reader, StringLookup.LoadString(-1634212298), false));
        // Skip moves the reader past the whole element, so any child content is discarded and
        // WriteXml writes back only the attribute.
        reader.Skip();
    }

    public string GetValue()
    {
        return this.value;
    }

    public void SetValue(string value)
    {
        this.value = value;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        writer.WriteStartElement(StringLookup.LoadString(-1634212337));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634212298), GetValue());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var other = obj as XmlNodeData;
        if (object.ReferenceEquals(other, null))
            return false;
        // Only the value is compared, so two nodes read from elements with different discarded
        // children are equal.
        return other.GetValue() == GetValue();
    }

    public override int GetHashCode()
    {
        // A null value hashes as an empty string, which is consistent with two null values
        // comparing as equal in Equals.
        return (GetValue() ?? string.Empty).GetHashCode();
    }

    public static bool operator ==(XmlNodeData lhs, XmlNodeData rhs)
    {
        if (object.ReferenceEquals(lhs, null))
            return object.ReferenceEquals(rhs, null);
        return lhs.Equals(rhs);
    }

    public static bool operator !=(XmlNodeData lhs, XmlNodeData rhs)
    {
        return !(lhs == rhs);
    }
}
