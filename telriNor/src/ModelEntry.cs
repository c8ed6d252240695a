/*
 * Holds a key, a tag and one ContentModel, and reads and writes them as a single XML element. It
 * uses the same looked-up attribute names as BoneSet and NodeGroup. The reader constructor is the
 * only constructor, and WriteXml emits the same element, attribute and child names it reads, so
 * entries round-trip. Equality compares key, tag and model, and the operators treat two null
 * references as equal.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class ModelEntry : XmlDocumentBase
{
    public ContentModel Model;
    private string key;
    private string tag;

    public ModelEntry(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        ExpectElement(reader, StringLookup.LoadString(-1634215011));
        SetKey(ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));
        SetTag(ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        // Each model child replaces Model, so if several appear the last one wins. With no model
        // child, Model stays null.
        ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634214934), () => Model = new ContentModel(reader) }
        });
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        writer.WriteStartElement(StringLookup.LoadString(-1634215011));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), GetKey());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), GetTag());
        // Model is written as the only child, matching the one child kind the constructor accepts.
        WriteObject(writer, Model);
        writer.WriteEndElement();
    }

    public string GetKey()
    {
        return key;
    }

    public void SetKey(string value)
    {
        key = value;
    }

    public string GetTag()
    {
        return tag;
    }

    public void SetTag(string value)
    {
        tag = value;
    }

    public override bool Equals(object obj)
    {
        var other = obj as ModelEntry;
        if (object.ReferenceEquals(other, null))
            return false;
        // Models are compared with ==, so the result follows whatever equality ContentModel
        // defines.
        return other.GetTag() == GetTag() && other.GetKey() == GetKey() && other.Model == Model;
    }

    public override int GetHashCode()
    {
        // An entry read without a model child has a null Model, which contributes 0 to the hash.
        return (GetKey() ?? string.Empty).GetHashCode() ^ (GetTag() ?? string.Empty).GetHashCode() ^ (object.ReferenceEquals(Model, null) ? 0 : Model.GetHashCode());
    }

    public static bool operator ==(ModelEntry lhs, ModelEntry rhs)
    {
        if (object.ReferenceEquals(lhs, null))
            return object.ReferenceEquals(rhs, null);
        return lhs.Equals(rhs);
    }

    public static bool operator !=(ModelEntry lhs, ModelEntry rhs)
    {
        return !(lhs == rhs);
    }
}
