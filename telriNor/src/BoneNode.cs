/*
 * Tree node of a skeleton description that reads and writes itself as XML. Each node holds a name,
 * a label, and lists of segments, joints, markers and nested child nodes. The reading constructor
 * sends each child element to the matching list and recurses for nested nodes, and WriteXml emits
 * the same structure back. Equality and hashing are structural, covering both strings and all four
 * lists, child nodes included.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections;

internal sealed class BoneNode : XmlDocumentBase
{
    private string name;
    private string label;
    private readonly IList<BoneNode> childBones = new List<BoneNode>();
    private readonly IList<ItemEntry> segments = new List<ItemEntry>();
    private readonly IList<ItemGroup> joints = new List<ItemGroup>();
    private readonly IList<KeyValueEntry> markers = new List<KeyValueEntry>();

    public BoneNode()
    {
    }

    public BoneNode(XmlReader reader)
    {
        this.childBones = new List<BoneNode>();
        this.segments = new List<ItemEntry>();
        this.joints = new List<ItemGroup>();
        this.markers = new List<KeyValueEntry>();
        if (reader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }
        // The reader must be positioned on this node's element, and its two string attributes are
        // read before any child elements.
        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634215911));
        this.SetName(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), false));
        this.SetLabel(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        // Each child element name maps to an action that builds the child from the same reader and
        // appends it through the live list getters. The last key is this node's own element key,
        // so nested elements of the same kind become child bones recursively.
        XmlDocumentBase.ReadChildElements(reader, new Dictionary<string, Action> { { StringLookup.LoadString(-1634216275), delegate ()
        {
            this.GetSegments().Add(new ItemEntry(reader));
        }
        }
        , { StringLookup.LoadString(-1634215810), delegate ()
        {
            this.GetJoints().Add(new ItemGroup(reader));
        }
        }
        , { StringLookup.LoadString(-1634215872), delegate ()
        {
            this.GetMarkers().Add(new KeyValueEntry(reader));
        }
        }
        , { StringLookup.LoadString(-1634215911), delegate ()
        {
            this.GetChildBones().Add(new BoneNode(reader));
        }
        }
        }
        );
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }
        // Writes one element under the same key the reader expects, so the XmlReader constructor
        // can read the output back. Segments, joints, markers and children are written in that
        // order, and on reading each element is routed back to its list by name.
        writer.WriteStartElement(StringLookup.LoadString(-1634215911));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), this.Name());
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), this.Label());
        XmlDocumentBase.WriteObjects<ItemEntry>(writer, this.GetSegments(), null);
        XmlDocumentBase.WriteObjects<ItemGroup>(writer, this.GetJoints(), null);
        XmlDocumentBase.WriteObjects<KeyValueEntry>(writer, this.GetMarkers(), null);
        XmlDocumentBase.WriteObjects<BoneNode>(writer, this.GetChildBones(), null);
        writer.WriteEndElement();
    }

    public string Name()
    {
        return this.name;
    }

    public void SetName(string value)
    {
        this.name = value;
    }

    public string Label()
    {
        return this.label;
    }

    public void SetLabel(string value)
    {
        this.label = value;
    }

    /// <summary>
    /// The getters return the live lists, so callers add or remove entries directly; the reading
    /// constructor fills them this way.
    /// </summary>
    public IList<BoneNode> GetChildBones()
    {
        return this.childBones;
    }

    public IList<ItemEntry> GetSegments()
    {
        return this.segments;
    }

    public IList<ItemGroup> GetJoints()
    {
        return this.joints;
    }

    public IList<KeyValueEntry> GetMarkers()
    {
        return this.markers;
    }

    public override bool Equals(object obj)
    {
        BoneNode other = obj as BoneNode;
        if ((object)other == null)
        {
            return false;
        }
        // Lists are compared with the base class sequence helper, so equality recurses through the
        // whole subtree of child nodes.
        return other.Label() == this.Label() && other.Name() == this.Name() && XmlDocumentBase.SequenceEquals<ItemEntry>(other.GetSegments(), this.GetSegments()) && XmlDocumentBase.SequenceEquals<ItemGroup>(other.GetJoints(), this.GetJoints()) && XmlDocumentBase.SequenceEquals<KeyValueEntry>(other.GetMarkers(), this.GetMarkers()) && XmlDocumentBase.SequenceEquals<BoneNode>(other.GetChildBones(), this.GetChildBones());
    }

    public override int GetHashCode()
    {
        // Null strings hash as empty, so a null name and an empty name hash alike while Equals
        // still tells them apart.
        string nameText = this.Name() ?? string.Empty;
        string labelText = this.Label() ?? string.Empty;
        return (nameText.GetHashCode() ^ labelText.GetHashCode()) ^ XmlDocumentBase.GetSequenceHash<ItemEntry>(this.GetSegments()) ^ XmlDocumentBase.GetSequenceHash<ItemGroup>(this.GetJoints()) ^ XmlDocumentBase.GetSequenceHash<KeyValueEntry>(this.GetMarkers()) ^ XmlDocumentBase.GetSequenceHash<BoneNode>(this.GetChildBones());
    }

    public static bool operator ==(BoneNode left, BoneNode right)
    {
        // The object cast avoids calling this operator recursively. Two nulls are equal, and a
        // null and a non-null are not.
        if ((object)left == null)
        {
            return (object)right == null;
        }
        return left.Equals(right);
    }

    public static bool operator !=(BoneNode left, BoneNode right)
    {
        return !(left == right);
    }
}
