/*
 * Holds a label, a category and an ordered list of SceneNode items, and reads and writes them as
 * one XML element. The reader constructor fills the fields from attributes and appends one
 * SceneNode for each matching child. WriteXml writes the same names back. Equality and hashing use
 * the label, category and items, so a group should not be changed while it is a key in a
 * hash-based collection.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class NodeGroup : XmlDocumentBase
{
    private string label;
    private string category;
    /// <summary>
    /// The list is created once and never replaced. GetItems returns this same instance, so callers
    /// add and remove items directly, which changes equality and the hash.
    /// </summary>
    private readonly IList<SceneNode> items = new List<SceneNode>();
    /// <summary>
    /// The empty constructor leaves label and category null and the item list empty.
    /// </summary>
    public NodeGroup() { }

    public NodeGroup(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        ExpectElement(reader, StringLookup.LoadString(-1634212391));
        SetLabel(ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));
        SetCategory(ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634213515), () => GetItems().Add(new SceneNode(reader)) }
        });
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        writer.WriteStartElement(StringLookup.LoadString(-1634212391));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), GetLabel());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), GetCategory());
        WriteObjects<SceneNode>(writer, GetItems(), null);
        writer.WriteEndElement();
    }

    public string GetLabel()
    {
        return this.label;
    }

    public void SetLabel(string value)
    {
        this.label = value;
    }

    public string GetCategory()
    {
        return this.category;
    }

    public void SetCategory(string value)
    {
        this.category = value;
    }

    public IList<SceneNode> GetItems() { return this.items; }

    public override bool Equals(object obj)
    {
        var other = obj as NodeGroup;
        if (object.ReferenceEquals(other, null))
            return false;
        return other.GetCategory() == GetCategory() && other.GetLabel() == GetLabel() && SequenceEquals<SceneNode>(other.GetItems(), GetItems());
    }

    public override int GetHashCode()
    {
        // A null label or category hashes as an empty string, which matches how two null values
        // compare as equal.
        return (GetCategory() ?? string.Empty).GetHashCode() ^ (GetLabel() ?? string.Empty).GetHashCode() ^ GetSequenceHash<SceneNode>(GetItems());
    }

    public static bool operator ==(NodeGroup lhs, NodeGroup rhs)
    {
        if (object.ReferenceEquals(lhs, null))
            return object.ReferenceEquals(rhs, null);
        return lhs.Equals(rhs);
    }

    public static bool operator !=(NodeGroup lhs, NodeGroup rhs)
    {
        return !(lhs == rhs);
    }
}
