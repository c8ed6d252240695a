/*
 * Holds an immutable name and value that serialise to and from one XML element with two string
 * attributes, the element and attribute names coming from StringLookup; equality and hashing
 * compare both strings.
 */
using System;
using System.Xml;

internal sealed class NameValuePair : XmlDocumentBase
{
    private readonly string m_name;
    private readonly string m_value;

    /// <summary>
    /// Null and empty strings are both rejected with ArgumentNullException.
    /// </summary>
    public NameValuePair(string name, string value)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(StringLookup.LoadString(-1634211845));
        if (string.IsNullOrEmpty(value))
            throw new ArgumentNullException(StringLookup.LoadString(-1634216275));

        m_name = name;
        m_value = value;
    }

    /// <summary>
    /// The reader must sit on the expected element; both attributes are read under the same lookups
    /// that WriteXml uses, and Skip then moves the reader past the whole element.
    /// </summary>
    public NameValuePair(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));

        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634220772));
        m_name = XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634211845), true);
        m_value = XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634216275), true);
        reader.Skip();
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));

        writer.WriteStartElement(StringLookup.LoadString(-1634220772));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634211845), GetName());
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634216275), GetValue());
        writer.WriteEndElement();
    }

    public string GetName()
    {
        return m_name;
    }

    public string GetValue()
    {
        return m_value;
    }

    public override bool Equals(object obj)
    {
        NameValuePair other = obj as NameValuePair;
        if (ReferenceEquals(other, null))
            return false;

        return other.GetName() == GetName() && other.GetValue() == GetValue();
    }

    /// <summary>
    /// XOR of the two string hashes; when the name and value are equal strings, the hashes cancel
    /// to 0.
    /// </summary>
    public override int GetHashCode()
    {
        return GetName().GetHashCode() ^ GetValue().GetHashCode();
    }

    /// <summary>
    /// Null on the left equals only null; a non-null left defers to Equals, which returns false for
    /// a null right.
    /// </summary>
    public static bool operator ==(NameValuePair left, NameValuePair right)
    {
        if (ReferenceEquals(left, null))
            return ReferenceEquals(right, null);

        return left.Equals(right);
    }

    public static bool operator !=(NameValuePair left, NameValuePair right)
    {
        return !(left == right);
    }
}
