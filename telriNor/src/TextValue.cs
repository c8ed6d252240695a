/*
 * Wraps the text content of one XML element. It reads any element, writes it back as a
 * ViewParameters element, and compares instances by their text.
 */
using System;
using telriNor;

internal sealed class TextValue : XmlDocumentBase
{
    private string text;
    public TextValue(System.Xml.XmlReader reader)
    {
        // Reads the element's text content and moves the reader past its end tag.
        SetText(reader.ReadElementContentAsString());
    }

    public string GetText() { return text; }
    public void SetText(string value) { text = value; }
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
        if(ReferenceEquals(writer, null))
        {
            throw new ArgumentNullException("writer");
        }

        // The element name is fixed, whatever element the text was read from.
        writer.WriteStartElement("ViewParameters");

        // A null text is written as an empty element. Reading that back gives an empty string,
        // which Equals does not treat as equal to null.
        if (GetText() != null)
        {
            writer.WriteString(GetText());
        }

        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var other = obj as TextValue;
        if (ReferenceEquals(other, null))
        {
            return false;
        }

        return other.GetText() == GetText();
    }

    public override int GetHashCode()
    {
        // Null and empty hash the same, which keeps the hash consistent with Equals.
        return (GetText() ?? string.Empty).GetHashCode();
    }

    public static bool operator ==(TextValue left, TextValue right)
    {
        if (ReferenceEquals(left, null))
        {
            return ReferenceEquals(right, null);
        }

        return left.Equals(right);
    }

    public static bool operator !=(TextValue left, TextValue right)
    {
        return !(left == right);
    }
}
