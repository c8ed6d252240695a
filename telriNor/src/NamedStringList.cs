/*
 * Holds a name and a read-only list of strings, built either from arguments or from an XML
 * element, written back to XML, and compared by value. The element stores the name and item count
 * as attributes and the items as text. Each item is followed by a separator string, with a line
 * break before every sixteenth item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

internal sealed class NamedStringList : XmlDocumentBase
{
    private readonly IList<string> _values;
    private readonly string _name;

    public NamedStringList(string name, IEnumerable<string> values)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(StringLookup.LoadString(-1634215831));
        if (values == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634211959));

        _name = name;
        // The items are copied into a new list before being wrapped read-only, so later changes to
        // the caller's collection don't reach this instance.
        _values = new List<string>(values).AsReadOnly();
    }

    public NamedStringList(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException("reader");

        ExpectElement(reader, StringLookup.LoadString(-1634211939));
        _name = ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false);
        int count = ReadIntAttribute(reader, StringLookup.LoadString(-1634221003), null);
        string[] items = ReadStringArray(reader, count);

        var values = new List<string>(count);
        // Items are trimmed, so surrounding whitespace in the text is not kept; the list capacity
        // comes from the count attribute.
        foreach (string item in items)
            values.Add(item.Trim());

        _values = values.AsReadOnly();
    }

    #region Serialization

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException("writer");

        writer.WriteStartElement(StringLookup.LoadString(-1634211939));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), GetName());
        WriteIntAttribute(writer, StringLookup.LoadString(-1634221003), _values.Count);
        for (int i = 0; i < _values.Count; i++)
        {
            // A line break goes before items 0, 16, 32 and so on, so 40 items get three breaks.
            // The separator follows every item, including the last.
            if (i % 16 == 0)
                writer.WriteString(Environment.NewLine);

            writer.WriteString(_values[i]);
            writer.WriteString(StringLookup.LoadString(-1634220364));
        }
        writer.WriteEndElement();
    }

    #endregion

    public int GetCount()
    {
        return _values.Count;
    }

    public string GetName()
    {
        return _name;
    }

    public string[] ToArray()
    {
        return _values.ToArray();
    }

    #region Equality

    public override bool Equals(object obj)
    {
        NamedStringList other = obj as NamedStringList;
        if (object.ReferenceEquals(other, null))
            return false;

        return
            other.GetName() == GetName() &&
            SequenceEquals(other._values, _values);
    }

    public override int GetHashCode()
    {
        // The hash uses the same parts Equals compares, so equal lists hash alike; a null name
        // hashes as empty.
        return
            (GetName() ?? string.Empty).GetHashCode() ^
            GetSequenceHash(_values);
    }

    public static bool operator ==(NamedStringList left, NamedStringList right)
    {
        if (object.ReferenceEquals(left, null))
            return object.ReferenceEquals(right, null);

        return left.Equals(right);
    }

    public static bool operator !=(NamedStringList left, NamedStringList right)
    {
        return !(left == right);
    }

    #endregion
}
