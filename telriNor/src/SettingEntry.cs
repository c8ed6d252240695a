/*
 * Holds two non-empty strings, an integer and an optional integer, and round-trips them through a
 * MarkerPattern XML element using the XmlDocumentBase helpers. The XmlReader constructor and
 * WriteXml use the same four attribute names. Equals, GetHashCode and the operators compare all
 * four values, so two instances with the same content are equal.
 */
using System;
using System.Xml;

internal sealed class SettingEntry : XmlDocumentBase
{
    private readonly string name;
    private readonly string label;
    private readonly int index;
    private readonly int? slot;

    public SettingEntry(string name, string label, int index, int? slot)
    {
        // The exception names match the XML attributes these values are stored under, not the
        // parameter names.
        if (String.IsNullOrEmpty(name))
            throw new ArgumentNullException("SphereFileName");
        if (String.IsNullOrEmpty(label))
            throw new ArgumentNullException("CircleFileName");

        this.name = name;
        this.label = label;
        this.index = index;
        this.slot = slot;
    }

    public SettingEntry(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException("reader");

        ExpectElement(reader, "MarkerPattern");

        this.name = ReadStringAttribute(reader, "SphereFileName", true);
        this.label = ReadStringAttribute(reader, "CircleFileName", true);
        this.index = ReadIntAttribute(reader, "PositionXYSearchRange", null);
        // A missing Seed attribute reads as 0, so an entry loaded from XML always has a slot
        // value.
        this.slot = new Int32?(ReadIntAttribute(reader, "Seed", new Int32?(0)));
        // Skip moves the reader past the whole element so the caller continues at the next
        // sibling.
        reader.Skip();
    }

    public override void WriteXml(XmlWriter xmlWriter)
    {
        if (xmlWriter == null)
            throw new ArgumentNullException("xmlWriter");

        xmlWriter.WriteStartElement("MarkerPattern");

        WriteStringAttribute(xmlWriter, "SphereFileName", this.GetName());
        WriteStringAttribute(xmlWriter, "CircleFileName", this.GetLabel());
        WriteIntAttribute(xmlWriter, "PositionXYSearchRange", this.GetIndex());
        // Seed is written only when a slot is set; a null slot written out reads back as 0, so the
        // reloaded entry no longer equals the original.
        if (this.GetSlot().HasValue)
        {
            WriteIntAttribute(xmlWriter, "Seed", this.GetSlot().Value);
        }

        xmlWriter.WriteEndElement();
    }

    public string GetName()
    {
        return this.name;
    }

    public string GetLabel()
    {
        return this.label;
    }

    public int GetIndex()
    {
        return this.index;
    }

    public int? GetSlot()
    {
        return this.slot;
    }

    public override bool Equals(Object obj)
    {
        SettingEntry other = obj as SettingEntry;
        if (Object.ReferenceEquals(other, null))
            return false;

        return other.GetName() == this.GetName() &&
               other.GetLabel() == this.GetLabel() &&
               other.GetIndex() == this.GetIndex() &&
               other.GetSlot() == this.GetSlot();
    }

    public override int GetHashCode()
    {
        int hashCode = (this.GetName().GetHashCode() ^ this.GetLabel().GetHashCode()) ^
                 this.GetIndex().GetHashCode();
        // Null and 0 slots hash alike, which stays consistent with Equals even though Equals tells
        // them apart.
        return hashCode ^ this.GetSlot().GetValueOrDefault().GetHashCode();
    }

    public static Boolean operator ==(SettingEntry a, SettingEntry b)
    {
        // Null on the left is handled here; a non-null left defers to Equals, which returns false
        // for a null or non-SettingEntry right side.
        if (Object.ReferenceEquals(a, null))
            return Object.ReferenceEquals(b, null);
        return a.Equals(b);
    }

    public static Boolean operator !=(SettingEntry a, SettingEntry b)
    {
        return !(a == b);
    }
}
