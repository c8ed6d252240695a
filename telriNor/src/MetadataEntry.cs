/*
 * Reads and writes one XML element that carries four optional string attributes: name, title,
 * category and description. It gives the entry value equality over those four strings, so two
 * separately read entries with the same attributes compare equal.
 */
using System;
using System.Xml;

internal sealed class MetadataEntry : XmlDocumentBase
{
    private string name;
    private string title;
    private string category;
    private string description;

    public MetadataEntry(XmlReader reader)
    {
        ExpectElement(reader, StringLookup.LoadString(-1634215723));
        SetName(ReadStringAttribute(reader, StringLookup.LoadString(-1634215142), false));
        SetTitle(ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        SetCategory(ReadStringAttribute(reader, StringLookup.LoadString(-1634215163), false));
        SetDescription(ReadStringAttribute(reader, StringLookup.LoadString(-1634212239), false));
        // Moves the reader past the whole element, children included, so the caller continues at
        // the next sibling.
        reader.Skip();
    }

    public string GetName() { return name; }
    public void SetName(string value) { name = value; }
    public string GetTitle() { return title; }
    public void SetTitle(string value) { title = value; }
    public string GetCategory() { return category; }
    public void SetCategory(string value) { category = value; }
    public string GetDescription() { return description; }
    public void SetDescription(string value) { description = value; }

    public override void WriteXml(XmlWriter writer)
    {
        // Checked before anything is written, so a null writer leaves no partial element.
        if (ReferenceEquals(writer, null))
        {
            throw new ArgumentNullException("writer");
        }

        writer.WriteStartElement(StringLookup.LoadString(-1634215723));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215142), GetName());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), GetTitle());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215163), GetCategory());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634212239), GetDescription());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var other = obj as MetadataEntry;
        if (ReferenceEquals(other, null))
        {
            return false;
        }

        // Strings are compared ordinally, and null differs from the empty string here.
        return other.GetTitle() == GetTitle()
            && other.GetName() == GetName()
            && other.GetCategory() == GetCategory()
            && other.GetDescription() == GetDescription();
    }

    public override int GetHashCode()
    {
        // Null counts as empty in the hash. Null and empty therefore share a hash but are not
        // equal, which is consistent with Equals.
        return (GetName() ?? string.Empty).GetHashCode()
            ^ (GetTitle() ?? string.Empty).GetHashCode()
            ^ (GetCategory() ?? string.Empty).GetHashCode()
            ^ (GetDescription() ?? string.Empty).GetHashCode();
    }

    public static bool operator ==(MetadataEntry left, MetadataEntry right)
    {
        // Two null references are equal, and a null never equals an instance.
        if (ReferenceEquals(left, null))
        {
            return ReferenceEquals(right, null);
        }

        return left.Equals(right);
    }

    public static bool operator !=(MetadataEntry left, MetadataEntry right)
    {
        return !(left == right);
    }
}
