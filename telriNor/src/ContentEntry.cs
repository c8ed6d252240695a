/*
 * Holds one entry that is read from and written to XML: a Playground element with name and part
 * attributes, plus a Location child that is parsed into a Group. The three values live in private
 * fields behind get/set methods. Equals, GetHashCode and the == operator all compare those same
 * three values, so two entries built separately can match.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class ContentEntry : XmlDocumentBase {
    public Texture2D Texture;
    private string key;
    private string label;
    private Group payload;

    /// <summary>
    /// The Location handler captures reader, so each time it runs it builds a Group from the
    /// reader's current position, and each call replaces the earlier payload.
    /// </summary>
    public ContentEntry(XmlReader reader) {
        if( reader == null ) {
            throw new ArgumentNullException("reader");
        }
        XmlDocumentBase.ExpectElement(reader, "Playground");
        this.SetKey(XmlDocumentBase.ReadStringAttribute(reader, "name", false));
        this.SetLabel(XmlDocumentBase.ReadStringAttribute(reader, "part", false));
        Dictionary<string, Action> parsers = new Dictionary<string, Action>();
        parsers.Add("Location", delegate() {
            this.SetPayload(new Group(reader));
        });
        XmlDocumentBase.ReadChildElements(reader, parsers);
    }

    public string GetKey() {
        return this.key;
    }

    public void SetKey(string value) {
        key = value;
    }

    public string GetLabel() {
        return this.label;
    }

    public void SetLabel(string value) {
        label = value;
    }

    public Group GetPayload() {
        return this.payload;
    }

    public void SetPayload(Group value) {
        payload = value;
    }

    /// <summary>
    /// Returns the first entry whose key, prefixed with a string loaded from StringLookup, equals
    /// key, or null when nothing matches or the list is empty. The caller must therefore pass the
    /// prefixed form, not the bare key. A null list throws at the foreach.
    /// </summary>
    public static ContentEntry FindByKey(IList<ContentEntry> entries, string key) {
        foreach( ContentEntry entry in entries ) {
            if( StringLookup.LoadString(-1634215549) + entry.GetKey() == key ) {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same element and attribute names that the constructor reads.
    /// </summary>
    public override void WriteXml(XmlWriter writer) {
        if( writer == null ) {
            throw new ArgumentNullException("writer");
        }
        writer.WriteStartElement("Playground");
        XmlDocumentBase.WriteStringAttribute(writer, "name", GetKey());
        XmlDocumentBase.WriteStringAttribute(writer, "part", GetLabel());
        XmlDocumentBase.WriteObject(writer, GetPayload());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj) {
        ContentEntry other = obj as ContentEntry;
        if( object.ReferenceEquals(other, null) ) {
            return false;
        }
        return other.GetLabel() == GetLabel() && other.GetKey() == GetKey() && other.GetPayload() == GetPayload();
    }

    /// <summary>
    /// A null key or label hashes as an empty string and a null payload adds 0, so equal entries
    /// with null fields still hash alike. The three parts are combined with XOR.
    /// </summary>
    public override int GetHashCode() {
        string keyText = GetKey();
        if( keyText == null ) {
            keyText = string.Empty;
        }
        string labelText = GetLabel();
        if( labelText == null ) {
            labelText = string.Empty;
        }
        return keyText.GetHashCode() ^ labelText.GetHashCode() ^ (GetPayload() == null ? 0 : GetPayload().GetHashCode());
    }

    /// <summary>
    /// Two nulls are equal, and a null left side never equals a non-null one. Otherwise Equals
    /// decides, and it returns false for a null right side.
    /// </summary>
    public static bool operator ==(ContentEntry a, ContentEntry b) {
        return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b);
    }

    public static bool operator !=(ContentEntry a, ContentEntry b) {
        return !(a == b);
    }
}
