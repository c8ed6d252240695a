/*
 * Holds a named, typed group of name/value children that is read from and written back to XML, and
 * resolves geometry from it. LoadGeometry looks up the entries named by certain children and fills
 * the Vertices, Normals and TexCoords arrays. Equality and hashing use only the name, kind and
 * children, so two groups with different loaded arrays can still compare equal.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;

internal sealed class ItemGroup2 : XmlDocumentBase
{
    public Vector3[] Vertices;
    public Vector3[] Normals;
    public Vector2[] TexCoords;

    private string name;
    private string kind;
    private readonly IList<NameValuePair> children = new List<NameValuePair>();

    public ItemGroup2()
    {
    }

    /// <summary>
    /// Reads the group element's two attributes, then passes each matching child element to
    /// NameValuePair, which reads it from the same reader and is appended in document order.
    /// </summary>
    public ItemGroup2(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));

        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634212098));
        SetName(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));
        SetKind(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));

        Dictionary<string, Action> inputs = new Dictionary<string, Action>()
        {
            { StringLookup.LoadString(-1634220772), () => Children().Add(new NameValuePair(reader)) },
        };
        XmlDocumentBase.ReadChildElements(reader, inputs);
    }

    /// <summary>
    /// For each child whose name matches one of three lookup strings, the child's value names the
    /// entry whose body becomes the matching array. A later child with the same name overwrites an
    /// earlier result, and an array with no matching child keeps its previous value.
    /// </summary>
    public void LoadGeometry(IList<ItemEntry> entries)
    {
        foreach (NameValuePair pair in Children())
        {
            if (pair.GetName() == StringLookup.LoadString(-1634213498))
            {
                ItemEntry entry = ItemEntry.FindByName(entries, pair.GetValue());
                Vertices = entry.GetBody().ToVector3Array();
            }
            if (pair.GetName() == StringLookup.LoadString(-1634213495))
            {
                ItemEntry entry = ItemEntry.FindByName(entries, pair.GetValue());
                Normals = entry.GetBody().ToVector3Array();
            }
            if (pair.GetName() == StringLookup.LoadString(-1634213478))
            {
                ItemEntry entry = ItemEntry.FindByName(entries, pair.GetValue());
                TexCoords = entry.GetBody().ToVector2Array();
            }
        }
    }

    /// <summary>
    /// A lookup prefix joined to each group's name is compared with groupName; the first match in
    /// list order is returned, or null when none matches.
    /// </summary>
    public static ItemGroup2 FindByName(IList<ItemGroup2> groups, string groupName)
    {
        foreach (ItemGroup2 group in groups)
        {
            if (StringLookup.LoadString(-1634215549) + group.Name() == groupName)
                return group;
        }
        return null;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));

        writer.WriteStartElement(StringLookup.LoadString(-1634212098));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), Name());
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), Kind());
        XmlDocumentBase.WriteObjects<NameValuePair>(writer, Children(), null);
        writer.WriteEndElement();
    }

    public string Name()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public string Kind()
    {
        return kind;
    }

    public void SetKind(string value)
    {
        kind = value;
    }

    public IList<NameValuePair> Children()
    {
        return children;
    }

    public override bool Equals(object obj)
    {
        ItemGroup2 other = obj as ItemGroup2;
        if (ReferenceEquals(other, null))
            return false;

        return other.Kind() == Kind() && other.Name() == Name() &&
            XmlDocumentBase.SequenceEquals<NameValuePair>(other.Children(), Children());
    }

    /// <summary>
    /// A null name or kind hashes as the empty string, so a group built with the parameterless
    /// constructor can still be hashed; XOR combines the three parts.
    /// </summary>
    public override int GetHashCode()
    {
        return (Name() ?? string.Empty).GetHashCode() ^ (Kind() ?? string.Empty).GetHashCode() ^
            XmlDocumentBase.GetSequenceHash<NameValuePair>(Children());
    }

    /// <summary>
    /// The null left side is handled here, so null == null is true and null == group is false
    /// without calling Equals on null.
    /// </summary>
    public static bool operator ==(ItemGroup2 left, ItemGroup2 right)
    {
        if (ReferenceEquals(left, null))
            return ReferenceEquals(right, null);
        return left.Equals(right);
    }

    public static bool operator !=(ItemGroup2 left, ItemGroup2 right)
    {
        return !(left == right);
    }
}
