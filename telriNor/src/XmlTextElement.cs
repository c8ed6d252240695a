/*
 * Reads and writes an XML element whose value is a single string attribute, and compares instances
 * by that string. The same looked-up name is used for both the element and its attribute.
 */
using System;
using System.Xml;

internal sealed class XmlTextElement : XmlDocumentBase
{
    private string m_text;

    public XmlTextElement(XmlReader reader)
    {
        ExpectElement(reader, StringLookup.LoadString(-1634214973));
        SetText(ReadStringAttribute(reader, StringLookup.LoadString(-1634214973), false));
        // Skip moves the reader past the whole element, so the caller continues at the next
        // sibling.
        reader.Skip();
    }

    public string Text()
    {
        return m_text;
    }

    public void SetText(string value)
    {
        m_text = value;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }

        writer.WriteStartElement(StringLookup.LoadString(-1634214973));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634214973), Text());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        XmlTextElement other = obj as XmlTextElement;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }
        // String == compares values, so two elements whose text is null are equal.
        return other.Text() == Text();
    }

    public override int GetHashCode()
    {
        // A null text hashes to 0, which keeps GetHashCode consistent with Equals.
        if (Text() == null)
        {
            return 0;
        }
        return Text().GetHashCode();
    }

    public static bool operator ==(XmlTextElement left, XmlTextElement right)
    {
        // A null left side is equal only to a null right side; otherwise the comparison goes
        // through Equals.
        if (object.ReferenceEquals(left, null))
        {
            return object.ReferenceEquals(right, null);
        }
        return left.Equals(right);
    }

    public static bool operator !=(XmlTextElement left, XmlTextElement right)
    {
        return !(left == right);
    }
}
