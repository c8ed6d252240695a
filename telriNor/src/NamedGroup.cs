/*
 * Holds a named list of document references plus an optional source entry, and reads and writes
 * them as XML through the XmlDocumentBase helpers. The reader constructor checks for the expected
 * element, reads the name attribute, and then sends each child element by name to an action that
 * builds either a DocumentReference or the ConfigEntry source. WriteXml emits the same element and
 * attribute, followed by the source and then the items. Equality compares name, source and items
 * in order, with a matching hash and operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

internal sealed class NamedGroup : XmlDocumentBase
{
    private string _Name;
    private ConfigEntry _source;

    public List<DocumentReference> Items = new List<DocumentReference>();

    public NamedGroup() { }

    public NamedGroup(XmlReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }

        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634212856));

        SetGroupName(ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));

        Dictionary<string, Action> elementActions = new Dictionary<string, Action>();
        // Each lambda reads the reader's current child; items are appended in document order, and
        // if the source element appears more than once, the last one read is kept.
        elementActions.Add(StringLookup.LoadString(-1634213632), () => Items.Add(new DocumentReference(reader)));
        elementActions.Add(StringLookup.LoadString(-1634213378), () => SetSource(new ConfigEntry(reader)));
        ReadChildElements(reader, elementActions);
    }

    public string GetGroupName()
    {
        return _Name;
    }

    public void SetGroupName(string value)
    {
        _Name = value;
    }

    public ConfigEntry GetSource()
    {
        return _source;
    }

    public void SetSource(ConfigEntry value)
    {
        _source = value;
    }

    /// <summary>
    /// Scans the items in order and returns the first whose label matches exactly, or null if none
    /// matches or the list is empty.
    /// </summary>
    public DocumentReference FindItemByName(string name)
    {
        foreach (DocumentReference item in Items)
        {
            if (item.GetLabel() == name)
            {
                return item;
            }
        }

        return null;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }

        writer.WriteStartElement(StringLookup.LoadString(-1634212856));

        WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), GetGroupName());
        WriteObject(writer, GetSource());
        WriteObjects(writer, Items, null);

        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        NamedGroup other = obj as NamedGroup;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }

        // Items must match in sequence, and the sources are compared with ==, so the result
        // depends on how ConfigEntry defines that operator.
        return other.GetGroupName() == GetGroupName()
            && other.GetSource() == GetSource()
            && SequenceEquals(other.Items, Items);
    }

    public override int GetHashCode()
    {
        // A null name hashes like an empty string, and a null source adds 0; XOR keeps equal
        // groups hashing equal.
        int nameHash = (GetGroupName() ?? string.Empty).GetHashCode();
        int sourceHash = GetSource() == null ? 0 : GetSource().GetHashCode();
        return nameHash ^ sourceHash ^ GetSequenceHash(Items);
    }

    public static bool operator ==(NamedGroup a, NamedGroup b)
    {
        // Handles null on the left so that null == null is true and null == group is false,
        // without calling Equals.
        if (object.ReferenceEquals(a, null))
        {
            return object.ReferenceEquals(b, null);
        }

        return a.Equals(b);
    }

    public static bool operator !=(NamedGroup a, NamedGroup b)
    {
        return !(a == b);
    }
}
