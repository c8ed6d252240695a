/*
 * Holds a key, a label and one container element target, and reads and writes them as XML. The
 * constructor checks the start element and reads the key and label attributes. It then dispatches
 * child elements through a name-to-action table in which each of four names builds a
 * ContainerElement under that name. WriteXml emits the same element and attribute names. Equality
 * and the hash both use all three values.
 */
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class ConfigEntry : XmlDocumentBase
{
    // Fields
    private string key;
    private string label;
    private ContainerElement target;

    // Methods
    public ConfigEntry(XmlReader reader)
    {
        if (reader == null)
        {
            // A null reader is rejected before anything is read.
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }
        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634213378));
        // Key and label are read with different boolean arguments to ReadStringAttribute, false
        // for the key and true for the label.
        this.SetKey(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));
        this.SetLabel(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215142), true));
        // Every handler calls SetTarget, so whichever handler runs last decides the target.
        XmlDocumentBase.ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634213817), () => this.SetTarget(new ContainerElement(reader, StringLookup.LoadString(-1634213817))) },
            { StringLookup.LoadString(-1634213813), () => this.SetTarget(new ContainerElement(reader, StringLookup.LoadString(-1634213813))) },
            { StringLookup.LoadString(-1634213798), () => this.SetTarget(new ContainerElement(reader, StringLookup.LoadString(-1634213798))) },
            { StringLookup.LoadString(-1634213716), () => this.SetTarget(new ContainerElement(reader, StringLookup.LoadString(-1634213716))) }
        });
    }

    public override bool Equals(object obj)
    {
        ConfigEntry other = obj as ConfigEntry;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }
        // Key and label compare as string values; target uses ContainerElement's == operator.
        return ((((other.GetLabel() == this.GetLabel()) && (other.GetKey() == this.GetKey()))) && (other.GetTarget() == this.GetTarget()));
    }

    public string GetKey()
    {
        return this.key;
    }

    public void SetKey(string value)
    {
        this.key = value;
    }

    public string GetLabel()
    {
        return this.label;
    }

    public void SetLabel(string value)
    {
        this.label = value;
    }

    public ContainerElement GetTarget()
    {
        return this.target;
    }

    public void SetTarget(ContainerElement value)
    {
        this.target = value;
    }

    public override int GetHashCode()
    {
        // Null strings hash as empty and a null target as 0. Because XOR is symmetric, swapping
        // key and label gives the same hash, e.g. key "a" with label "b" and key "b" with label
        // "a"; this is allowed since those entries are not Equal.
        return ((((this.GetKey() == null) ? string.Empty : this.GetKey()).GetHashCode() ^ ((this.GetLabel() == null) ? string.Empty : this.GetLabel()).GetHashCode())) ^ ((this.GetTarget() == null) ? 0 : this.GetTarget().GetHashCode());
    }

    public static bool operator ==(ConfigEntry left, ConfigEntry right)
    {
        // Null equals only null; otherwise Equals decides, and it returns false for a null right
        // side.
        if (!object.ReferenceEquals(left, null))
        {
            return left.Equals(right);
        }
        return object.ReferenceEquals(right, null);
    }

    public static bool operator !=(ConfigEntry left, ConfigEntry right)
    {
        return !(left == right);
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            // A null writer is rejected before any output.
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }
        writer.WriteStartElement(StringLookup.LoadString(-1634213378));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), this.GetKey());
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215142), this.GetLabel());
        // The target is written as a child through WriteObject, after both attributes.
        XmlDocumentBase.WriteObject(writer, this.GetTarget());
        writer.WriteEndElement();
    }
}
