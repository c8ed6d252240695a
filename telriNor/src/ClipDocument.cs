/*
 * Holds one clip record (label, source, category and settings) that is read from and written to
 * XML through XmlDocumentBase helpers. The reader constructor checks the element name and reads
 * the three string attributes. ReadChildElements then sends a settings child to a ClipSettings
 * parse. WriteXml emits the same element name and attributes in the same order, followed by the
 * settings object. Equality compares all four values, and == and != go through Equals after
 * handling null.
 */
using System.Xml;
using System.Collections.Generic;
using System;

internal sealed class ClipDocument : XmlDocumentBase
{
    private string label;
    private string source;
    private string category;
    private ClipSettings settings;

    public ClipDocument(XmlReader reader)
    {
        if (reader == null) throw new ArgumentNullException("reader");

        ExpectElement(reader, StringLookup.dun(-1634212327));

        SetLabel(ReadStringAttribute(reader, StringLookup.dun(-1634215142), false));
        SetSource(ReadStringAttribute(reader, StringLookup.dun(-1634215467), false));
        // Category is passed true and the other two false; that flag alone sets category apart
        // from label and source in how ReadStringAttribute reads them.
        SetCategory(ReadStringAttribute(reader, StringLookup.dun(-1634212298), true));

        // Only one child name has a parser; each settings element it handles overwrites the
        // previous value through SetSettings.
        var parsers = new Dictionary<string, Action>
        {
            { StringLookup.dun(-1634215698), () => SetSettings(new ClipSettings(reader)) },
        };
        ReadChildElements(reader, parsers);
    }

    public string GetLabel()
    {
        return label;
    }

    public void SetLabel(string value)
    {
        label = value;
    }

    public string GetSource()
    {
        return source;
    }

    public void SetSource(string value)
    {
        source = value;
    }

    public string GetCategory()
    {
        return category;
    }

    public void SetCategory(string value)
    {
        category = value;
    }

    public ClipSettings GetSettings()
    {
        return settings;
    }

    public void SetSettings(ClipSettings value)
    {
        settings = value;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null) throw new ArgumentNullException("writer");
        writer.WriteStartElement(StringLookup.dun(-1634212327));
        WriteStringAttribute(writer, StringLookup.dun(-1634215142), GetLabel());
        WriteStringAttribute(writer, StringLookup.dun(-1634215467), GetSource());
        WriteStringAttribute(writer, StringLookup.dun(-1634212298), GetCategory());
        WriteObject(writer, GetSettings());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var other = obj as ClipDocument;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }

        // Strings compare by value with ==, so a null label and an empty label count as different
        // here.
        return other.GetSource() == GetSource()
            && other.GetLabel() == GetLabel()
            && other.GetCategory() == GetCategory()
            && other.GetSettings() == GetSettings();
    }

    public override int GetHashCode()
    {
        // Null strings hash as empty and null settings hash as 0, so equal documents hash alike.
        // XOR makes the result independent of the order the fields are combined in.
        var hash = (GetLabel() ?? string.Empty).GetHashCode();
        hash ^= (GetSource() ?? string.Empty).GetHashCode();
        hash ^= (GetCategory() ?? string.Empty).GetHashCode();
        hash ^= GetSettings() == null ? 0 : GetSettings().GetHashCode();
        return hash;
    }

    public static bool operator ==(ClipDocument lhs, ClipDocument rhs)
    {
        // Two null references are equal, and a null left side never reaches Equals.
        if (object.ReferenceEquals(lhs, null))
        {
            return object.ReferenceEquals(rhs, null);
        }

        return lhs.Equals(rhs);
    }

    public static bool operator !=(ClipDocument lhs, ClipDocument rhs)
    {
        return !(lhs == rhs);
    }
}
