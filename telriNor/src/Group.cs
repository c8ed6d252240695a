using System;
using System.Xml;

/// <summary>
/// Text element that holds a path or the name of another element: the payload of ContentEntry
/// and XmlElementWrapper. It is written back under the element name it was read from. Equality
/// depends only on the text.
/// </summary>
internal sealed class Group : XmlDocumentBase
{
    private readonly string elementName;
    private readonly string text;

    public Group(XmlReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException("reader");
        }

        elementName = reader.Name;
        text = reader.ReadElementContentAsString();
    }

    public string GetPath()
    {
        return text;
    }

    public string GetName()
    {
        return text;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException("writer");
        }

        writer.WriteElementString(elementName, text);
    }

    public override bool Equals(object obj)
    {
        Group other = obj as Group;
        if (ReferenceEquals(other, null))
        {
            return false;
        }

        return other.text == text;
    }

    public override int GetHashCode()
    {
        return (text ?? string.Empty).GetHashCode();
    }

    public static bool operator ==(Group left, Group right)
    {
        if (ReferenceEquals(left, null))
        {
            return ReferenceEquals(right, null);
        }

        return left.Equals(right);
    }

    public static bool operator !=(Group left, Group right)
    {
        return !(left == right);
    }
}
