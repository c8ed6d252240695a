using System;
using System.Xml;

/// <summary>
/// Serializable wrapper of a group.
/// </summary>
internal sealed class XmlElementWrapper : XmlDocumentBase
{
    /// <summary>
    /// Wrapped group.
    /// </summary>
    private Group payload;

    /// <summary>
    /// Reads a wrapper from XML.
    /// </summary>
    /// <param name="reader">Xml element</param>
    public XmlElementWrapper(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException("xmlElement");

        // The reader must be positioned on a TimelineTrackSet element.
        ExpectElement(reader, "TimelineTrackSet");

        // Each TimelineTrack child replaces the payload, so with several only the last is kept; a
        // set without one leaves the payload null.
        ReadChildElements(reader, new System.Collections.Generic.Dictionary<string, Action>{
            {"TimelineTrack", delegate { this.SetPayload(new Group(reader)); }}
        });
    }

    /// <summary>
    /// Returns the wrapped group.
    /// </summary>
    /// <returns>group</returns>
    public Group GetPayload()
    {
        return payload;
    }

    /// <summary>
    /// Sets the wrapped group.
    /// </summary>
    /// <param name="value">Group</param>
    public void SetPayload(Group value)
    {
        payload = value;
    }

    /// <summary>
    /// Serializes the wrapper to the stream.
    /// </summary>
    /// <param name="writer">Destination stream</param>
    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException("stream");
        }

        writer.WriteStartElement("TimelineTrackSet");
        WriteObject(writer, GetPayload());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        XmlElementWrapper other = obj as XmlElementWrapper;
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        // Equality rests only on the payloads compared with ==, not on the wrappers themselves.
        return other.GetPayload() == GetPayload();
    }

    public override int GetHashCode()
    {
        if (GetPayload() == null)
        {
            // A null payload hashes to 0, matching Equals, which treats two null payloads as
            // equal.
            return 0;
        }
        return GetPayload().GetHashCode();
    }

    public static bool operator ==(XmlElementWrapper left, XmlElementWrapper right)
    {
        if (ReferenceEquals(left, null))
        {
            return ReferenceEquals(right, null);
        }
        return left.Equals(right);
    }

    public static bool operator !=(XmlElementWrapper left, XmlElementWrapper right)
    {
        return !(left == right);
    }
}
