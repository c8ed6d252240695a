/*
 * Reads and writes a named RGBA colour as an XML element whose text holds four floats. The name
 * comes from an attribute. The four text parts are trimmed, parsed and packed into Color as X, Y,
 * Z and W. Equality requires the same name and exactly equal components.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework;

internal sealed class NamedColor : XmlDocumentBase
{
    public Vector4 Color;
    private string name;

    public NamedColor(XmlReader reader)
    {
        if (reader == null) throw new ArgumentNullException(StringLookup.dun(-1634215541));
        XmlDocumentBase.ExpectElement(reader, StringLookup.dun(-1634215146));
        SetName(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.dun(-1634215142), false));
        // The List indexer below throws if fewer than four parts come back, and any parts after
        // the fourth are ignored.
        string[] parts = XmlDocumentBase.ReadStringArray(reader, 4);
        List<float> components = new List<float>(4);
        foreach (string part in parts)
        {
            components.Add(XmlDocumentBase.ParseFloat(part.Trim()));
        }
        Color = new Vector4(components[0], components[1], components[2], components[3]);
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string name)
    {
        this.name = name;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null) throw new ArgumentNullException(StringLookup.dun(-1634215426));
        writer.WriteStartElement(StringLookup.dun(-1634215146));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.dun(-1634215142), GetName());
        // Invariant formatting keeps the decimal separator the same whatever the current culture,
        // so the reader's ParseFloat sees a stable text form.
        writer.WriteString(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.dun(-1634215072),
            Color.X, Color.Y, Color.Z, Color.W));
        writer.WriteString(Environment.NewLine);
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        NamedColor other = obj as NamedColor;
        if (ReferenceEquals(other, null)) return false;
        // Vector4 equality compares each component exactly, with no tolerance, so any float
        // difference makes the colours unequal.
        return other.GetName() == GetName() && other.Color == Color;
    }

    public override int GetHashCode()
    {
        // A null name hashes like an empty string, which stays consistent with Equals treating two
        // null names as equal.
        return (GetName() ?? string.Empty).GetHashCode() ^ Color.GetHashCode();
    }

    public static bool operator ==(NamedColor left, NamedColor right)
    {
        if (ReferenceEquals(left, null)) return ReferenceEquals(right, null);
        return left.Equals(right);
    }

    public static bool operator !=(NamedColor left, NamedColor right)
    {
        return !(left == right);
    }
}
