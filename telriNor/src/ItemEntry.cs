/*
 * Reads and writes a named XML entry with two string attributes, an optional header holding
 * exactly one AnimationClip, and at most one content element of three possible kinds. The
 * XmlReader constructor dispatches child elements by name through a table of actions, and WriteXml
 * emits the same looked-up element and attribute names. Equality and hashing cover all six parts,
 * and FindByName searches a list by a prefixed name.
 */
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Named entry with an optional header clip and at most one content section, stored as XML
/// </summary>
internal sealed class ItemEntry : XmlDocumentBase
{
    private string name;
    private string title;
    private AnimationClip header;
    /// <summary>
    /// The XmlReader constructor sets at most one of body, footer and trailer; the setters do not
    /// enforce this.
    /// </summary>
    private FloatBuffer body;
    private NamedStringList2 footer;
    private NamedStringList trailer;

    public ItemEntry()
    {
    }

    /// <summary>
    /// Throws ArgumentNullException on a null reader, then reads the two attributes and hands each
    /// child element to the action registered under its name.
    /// </summary>
    public ItemEntry(XmlReader reader)
    {
        if (reader == null) throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        ExpectElement(reader, StringLookup.LoadString(-1634216275));
        SetName(ReadStringAttribute(reader, StringLookup.LoadString(-1634215831), true));
        SetTitle(ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        var dictionary = new Dictionary<string, Action>();
        dictionary.Add(StringLookup.LoadString(-1634215686), () => SetHeader(ReadHeader(reader)));
        // Body, footer and trailer share one slot: whichever content element comes second throws
        // XmlException, so a body followed by a footer fails.
        dictionary.Add(StringLookup.LoadString(-1634212615), () =>
        {
            if (HasContent()) throw new XmlException(StringLookup.LoadString(-1634213826));
            SetBody(new FloatBuffer(reader));
        });
        dictionary.Add(StringLookup.LoadString(-1634213581), () =>
        {
            if (HasContent()) throw new XmlException(StringLookup.LoadString(-1634213826));
            SetFooter(new NamedStringList2(reader));
        });
        dictionary.Add(StringLookup.LoadString(-1634211939), () =>
        {
            if (HasContent()) throw new XmlException(StringLookup.LoadString(-1634213826));
            SetTrailer(new NamedStringList(reader));
        });
        ReadChildElements(reader, dictionary);
    }

    /// <summary>
    /// True once any content kind is set; used to reject a second content element.
    /// </summary>
    private bool HasContent()
    {
        return GetBody() != null || GetFooter() != null || GetTrailer() != null;
    }

    /// <summary>
    /// Requires exactly one clip child inside the header. A second clip throws from inside the
    /// action, and a missing one throws after the loop. The lambda captures result so the action
    /// can set it.
    /// </summary>
    private static AnimationClip ReadHeader(XmlReader reader)
    {
        AnimationClip result = null;
        ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634215525), () =>
                {
                    if (result != null) throw new XmlException(string.Format(StringLookup.LoadString(-1634213880), StringLookup.LoadString(-1634215525)));
                    result = new AnimationClip(reader);
                }
            }
        });
        if (result == null) throw new XmlException(string.Format(StringLookup.LoadString(-1634213778), StringLookup.LoadString(-1634215525)));
        return result;
    }

    /// <summary>
    /// Writes the attributes, then the header wrapped in its own element, then whichever of body,
    /// footer and trailer are set through their own WriteXml; null parts are left out.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null) throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        writer.WriteStartElement(StringLookup.LoadString(-1634216275));
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215831), GetName());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), GetTitle());
        if (GetHeader() != null)
        {
            writer.WriteStartElement(StringLookup.LoadString(-1634215686));
            GetHeader().WriteXml(writer);
            writer.WriteEndElement();
        }
        if (GetBody() != null) GetBody().WriteXml(writer);
        if (GetFooter() != null) GetFooter().WriteXml(writer);
        if (GetTrailer() != null) GetTrailer().WriteXml(writer);
        writer.WriteEndElement();
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public string GetTitle()
    {
        return title;
    }

    public void SetTitle(string value)
    {
        title = value;
    }

    public AnimationClip GetHeader()
    {
        return header;
    }

    public void SetHeader(AnimationClip value)
    {
        header = value;
    }

    public FloatBuffer GetBody()
    {
        return body;
    }

    public void SetBody(FloatBuffer value)
    {
        body = value;
    }

    public NamedStringList2 GetFooter()
    {
        return footer;
    }

    public void SetFooter(NamedStringList2 value)
    {
        footer = value;
    }

    public NamedStringList GetTrailer()
    {
        return trailer;
    }

    public void SetTrailer(NamedStringList value)
    {
        trailer = value;
    }

    /// <summary>
    /// Returns the first item whose name, after a looked-up prefix, equals name; returns null when
    /// nothing matches or the list is empty.
    /// </summary>
    public static ItemEntry FindByName(IList<ItemEntry> items, string name)
    {
        foreach (var item in items)
        {
            if (StringLookup.LoadString(-1634215549) + item.GetName() == name) return item;
        }
        return null;
    }

    /// <summary>
    /// Compares all six parts with ==, so for the header and content parts the result depends on
    /// those types' equality.
    /// </summary>
    public override bool Equals(object obj)
    {
        var other = obj as ItemEntry;
        if (object.ReferenceEquals(other, null)) return false;
        return other.GetName() == GetName()
            && other.GetTitle() == GetTitle()
            && other.GetHeader() == GetHeader()
            && other.GetBody() == GetBody()
            && other.GetFooter() == GetFooter()
            && other.GetTrailer() == GetTrailer();
    }

    /// <summary>
    /// Null name or title hash as the empty string and null parts as 0, so entries with missing
    /// parts can still be hashed; the parts are combined with XOR.
    /// </summary>
    public override int GetHashCode()
    {
        var nameValue = GetName();
        if (nameValue == null) nameValue = string.Empty;
        var titleValue = GetTitle();
        if (titleValue == null) titleValue = string.Empty;
        return nameValue.GetHashCode()
            ^ titleValue.GetHashCode()
            ^ (GetHeader() == null ? 0 : GetHeader().GetHashCode())
            ^ (GetBody() == null ? 0 : GetBody().GetHashCode())
            ^ (GetFooter() == null ? 0 : GetFooter().GetHashCode())
            ^ (GetTrailer() == null ? 0 : GetTrailer().GetHashCode());
    }

    /// <summary>
    /// Two nulls are equal and null against an entry is not; otherwise Equals decides.
    /// </summary>
    public static bool operator ==(ItemEntry left, ItemEntry right)
    {
        if (object.ReferenceEquals(left, null)) return object.ReferenceEquals(right, null);
        return left.Equals(right);
    }

    public static bool operator !=(ItemEntry left, ItemEntry right)
    {
        return !(left == right);
    }
}
