/*
 * Loads and saves a named group of NameValuePair items as one XML element. The reading constructor
 * checks the element name and reads the name attribute. It then lets ReadChildElements dispatch
 * each recognised child element to a handler that appends a parsed item. WriteXml emits the same
 * shape in the same order. Equality and hashing combine the name with the item sequence, so two
 * groups are equal only when their names match and their items match pair by pair in order.
 */
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Named list of NameValuePair entries stored as an XML element whose child elements are items.
/// </summary>
internal sealed class ItemGroup : XmlDocumentBase
{
    private string name;
    private readonly IList<NameValuePair> items = new List<NameValuePair>();

    public ItemGroup()
    {
    }

    public ItemGroup(XmlReader reader)
    {
        // This replaces the list created by the field initializer; readonly still allows
        // assignment inside a constructor.
        items = new List<NameValuePair>();
        if (reader == null) throw new ArgumentNullException(StringLookup.dun(-1634215541));
        XmlDocumentBase.ExpectElement(reader, StringLookup.dun(-1634215810));
        SetName(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.dun(-1634215831), false));
        Dictionary<string, Action> handlers = new Dictionary<string, Action>();
        // Each matching child element is parsed by NameValuePair from the shared reader, appending in
        // document order.
        handlers.Add(StringLookup.dun(-1634220772), () => items.Add(new NameValuePair(reader)));
        XmlDocumentBase.ReadChildElements(reader, handlers);
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null) throw new ArgumentNullException(StringLookup.dun(-1634215426));
        writer.WriteStartElement(StringLookup.dun(-1634215810));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.dun(-1634215831), GetName());
        // Items are written in list order, which is the order the reader appends them.
        XmlDocumentBase.WriteObjects<NameValuePair>(writer, GetItems(), null);
        writer.WriteEndElement();
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string name)
    {
        this.name = name;
    }

    /// <summary>
    /// Returns the live list, so callers who add or remove items change this group directly.
    /// </summary>
    public IList<NameValuePair> GetItems()
    {
        return items;
    }

    public override bool Equals(object obj)
    {
        ItemGroup other = obj as ItemGroup;
        if (ReferenceEquals(other, null)) return false;
        // Uses string equality, so two null names count as equal.
        return other.GetName() == GetName() && XmlDocumentBase.SequenceEquals<NameValuePair>(other.GetItems(), GetItems());
    }

    public override int GetHashCode()
    {
        // A null name contributes 0, so a nameless group hashes as its item sequence alone.
        int nameHash = GetName() == null ? 0 : GetName().GetHashCode();
        return nameHash ^ XmlDocumentBase.GetSequenceHash<NameValuePair>(GetItems());
    }

    public static bool operator ==(ItemGroup left, ItemGroup right)
    {
        if (ReferenceEquals(left, null)) return ReferenceEquals(right, null);
        return left.Equals(right);
    }

    public static bool operator !=(ItemGroup left, ItemGroup right)
    {
        return !(left == right);
    }
}
