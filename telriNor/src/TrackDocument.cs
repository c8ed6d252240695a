/*
 * Loads a track of entries, groups and three kinds of items from one XML element, then links them.
 * Groups load geometry from the entries, and items are built against both lists. WriteXml writes
 * entries, then groups, then items inside the same element name. The lists are readonly but handed
 * out live, so callers edit their contents in place. Equality and hashing cover the title, the
 * version and all three lists.
 */
using System.Xml;
using System.Collections.Generic;
using System;

internal sealed class TrackDocument : XmlDocumentBase
{
    private string title;
    private string version;

    private readonly IList<ItemEntry> entries = new List<ItemEntry>();
    private readonly IList<ItemGroup2> groups = new List<ItemGroup2>();
    /// <summary>
    /// TextItem, ImageItem and MarkerItem instances are kept together in this one list.
    /// </summary>
    private readonly IList<ItemBase> items = new List<ItemBase>();

    /// <summary>
    /// Leaves all three lists empty and the title and version null.
    /// </summary>
    public TrackDocument()
    {
    }

    /// <summary>
    /// Reads the element's children by name into entries, groups or one of three item kinds.
    /// Unknown names are left to ReadChildElements.
    /// </summary>
    public TrackDocument(XmlReader reader)
    {
        if (reader == null) throw new ArgumentNullException("reader");

        ExpectElement(reader, StringLookup.dun(-1634211966));

        var parsers = new Dictionary<string, Action>
        {
            { StringLookup.dun(-1634216275), () => GetEntries().Add(new ItemEntry(reader)) },
            { StringLookup.dun(-1634212098), () => GetGroups().Add(new ItemGroup2(reader)) },
            { StringLookup.dun(-1634212159), () => GetItems().Add(new TextItem(reader)) },
            { StringLookup.dun(-1634212143), () => GetItems().Add(new ImageItem(reader)) },
            { StringLookup.dun(-1634213600), () => GetItems().Add(new MarkerItem(reader)) },
        };
        ReadChildElements(reader, parsers);

        // Runs only after every child is read, so each group and item sees the complete entry
        // list. Groups are finished before items, so Build receives groups whose geometry is
        // already loaded.
        foreach (var group in GetGroups())
        {
            group.LoadGeometry(GetEntries());
        }
        foreach (var item in GetItems())
        {
            item.Build(GetEntries(), GetGroups());
        }
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null) throw new ArgumentNullException("writer");
        writer.WriteStartElement(StringLookup.dun(-1634211966));
        // Title and version are not written here, and the reader constructor does not read them;
        // only their setters assign them.
        WriteObjects<ItemEntry>(writer, GetEntries(), null);
        WriteObjects<ItemGroup2>(writer, GetGroups(), null);
        WriteObjects<ItemBase>(writer, GetItems(), null);
        writer.WriteEndElement();
    }

    public string GetTitle()
    {
        return title;
    }

    public void SetTitle(string value)
    {
        title = value;
    }

    public string GetVersion()
    {
        return version;
    }

    public void SetVersion(string value)
    {
        version = value;
    }

    public IList<ItemEntry> GetEntries()
    {
        return entries;
    }

    public IList<ItemGroup2> GetGroups()
    {
        return groups;
    }

    public IList<ItemBase> GetItems()
    {
        return items;
    }

    public override bool Equals(object obj)
    {
        var other = obj as TrackDocument;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }

        // Title and version count toward equality even though neither XML path carries them.
        return other.GetVersion() == GetVersion()
            && other.GetTitle() == GetTitle()
            && SequenceEquals<ItemEntry>(other.GetEntries(), GetEntries())
            && SequenceEquals<ItemGroup2>(other.GetGroups(), GetGroups())
            && SequenceEquals<ItemBase>(other.GetItems(), GetItems());
    }

    public override int GetHashCode()
    {
        // A null title or version hashes as empty, which is consistent with ==, where two nulls
        // compare equal.
        var hash = (GetTitle() ?? string.Empty).GetHashCode();
        hash ^= (GetVersion() ?? string.Empty).GetHashCode();
        hash ^= GetSequenceHash<ItemEntry>(GetEntries());
        hash ^= GetSequenceHash<ItemGroup2>(GetGroups());
        hash ^= GetSequenceHash<ItemBase>(GetItems());
        return hash;
    }

    public static bool operator ==(TrackDocument lhs, TrackDocument rhs)
    {
        // Two null references compare equal, and a null left side never calls Equals.
        if (object.ReferenceEquals(lhs, null))
        {
            return object.ReferenceEquals(rhs, null);
        }

        return lhs.Equals(rhs);
    }

    public static bool operator !=(TrackDocument lhs, TrackDocument rhs)
    {
        return !(lhs == rhs);
    }
}
