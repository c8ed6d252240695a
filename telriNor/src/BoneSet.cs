/*
 * Holds a bone name, a parent name and a list of NamedGroup children, and reads and writes them as
 * one XML element. The reader constructor and WriteXml use the same looked-up element and
 * attribute names, so a written set reads back as an equal one. Equality and hashing compare
 * values, not references, so a set should not be changed while it is a key in a hash-based
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class BoneSet : XmlDocumentBase
{
    private string boneName;
    private string parentName;
    public readonly List<NamedGroup> Bones = new List<NamedGroup>();

    public BoneSet() { }

    public BoneSet(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        ExpectElement(reader, StringLookup.LoadString(-1634212366));
        SetBoneName(ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));
        SetParentName(ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        // Each child element with the looked-up name appends a NamedGroup built from the same
        // reader, in document order.
        ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634212856), () => Bones.Add(new NamedGroup(reader)) }
        });
    }

    public string GetBoneName()
    {
        return boneName;
    }

    public void SetBoneName(string value)
    {
        boneName = value;
    }

    public string GetParentName()
    {
        return parentName;
    }

    public void SetParentName(string value)
    {
        parentName = value;
    }

    public static BoneSet FindByName(IList<BoneSet> boneSets, string name)
    {
        foreach (BoneSet boneSet in boneSets)
        {
            // A set matches when the looked-up prefix plus its stored bone name equals name, and a
            // null bone name adds nothing to the prefix. The first match is returned, or null if
            // none match.
            if (StringLookup.LoadString(-1634215549) + boneSet.GetBoneName() == name)
                return boneSet;
        }
        return null;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        writer.WriteStartElement(StringLookup.LoadString(-1634212366));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), GetBoneName());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), GetParentName());
        WriteObjects<NamedGroup>(writer, Bones, null);
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var other = obj as BoneSet;
        if (object.ReferenceEquals(other, null))
            return false;
        return other.GetParentName() == GetParentName() && other.GetBoneName() == GetBoneName() && SequenceEquals<NamedGroup>(other.Bones, Bones);
    }

    public override int GetHashCode()
    {
        // Null names hash as empty strings, so unset names do not throw.
        return (GetBoneName() ?? string.Empty).GetHashCode() ^ (GetParentName() ?? string.Empty).GetHashCode() ^ GetSequenceHash<NamedGroup>(Bones);
    }

    public static bool operator ==(BoneSet lhs, BoneSet rhs)
    {
        if (object.ReferenceEquals(lhs, null))
            return object.ReferenceEquals(rhs, null);
        return lhs.Equals(rhs);
    }

    public static bool operator !=(BoneSet lhs, BoneSet rhs)
    {
        return !(lhs == rhs);
    }
}
