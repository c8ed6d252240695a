/*
 * Holds one translation offset as a matrix node and turns it into a translation matrix. The
 * constructor reads an Offset element, taking its NodeTag attribute as the label and three text
 * tokens as X, Y and Z. WriteXml writes the same element shape, with the values space-separated in
 * invariant culture. Equality uses the label and the exact vector, and the hash code and operators
 * agree with it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class TranslationNode : MatrixNode
    {
    #region Fields

    private Vector3 translation;

    #endregion

    #region Constructors

    public TranslationNode(XmlReader reader) {
        if(reader == null) {
            throw new ArgumentNullException("reader");
        }

        XmlDocumentBase.ExpectElement(reader, "Offset");
        SetLabel(XmlDocumentBase.ReadStringAttribute(reader, "NodeTag", false));

        // Three tokens are requested; if fewer come back, reading p[2] below throws.
        string[] posArray = XmlDocumentBase.ReadStringArray(reader, 3);
        var p = new List<float>(3);
        // Each token is trimmed before parsing, which covers the newline written by WriteXml.
        foreach (string s in posArray) {
            p.Add(XmlDocumentBase.ParseFloat(s.Trim()));
        }

        SetTranslation(new Vector3(p[0], p[1], p[2]));
    }

    #endregion

    #region Properties
    
    public Vector3 GetTranslation() {
        return translation;
    }

    public void SetTranslation(Vector3 value) {
        translation = value;
    }

    #endregion

    #region Overrides
    /// <summary>
    /// Built from the stored offset on every call, so a later SetTranslation takes effect at once.
    /// </summary>
    public override Matrix GetMatrix() {
        return Matrix.CreateTranslation(GetTranslation());
    }

    public override void WriteXml(XmlWriter output) {
        if(output == null) {
            throw new ArgumentNullException("output");
        }

        output.WriteStartElement("Offset");
        XmlDocumentBase.WriteStringAttribute(output, "NodeTag", GetLabel());
        // Invariant culture keeps the decimal point fixed whatever the machine locale.
        output.WriteString(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2}",
            GetTranslation().X,
            GetTranslation().Y,
            GetTranslation().Z));
        output.WriteString(Environment.NewLine);
        output.WriteEndElement();
    }

    public override bool Equals(object obj) {
        // Null, or an object that is not a TranslationNode, gives false.
        TranslationNode seg = obj as TranslationNode;
        if(object.ReferenceEquals(seg, null)) {
            return false;
        }

        // Exact float comparison, consistent with GetHashCode.
        return seg.GetLabel() == GetLabel() && seg.GetTranslation() == GetTranslation();
    }

    public override int GetHashCode() {
        // A null label hashes as the empty string.
        return (GetLabel() ?? String.Empty).GetHashCode() ^ GetTranslation().GetHashCode();
    }

    /// <summary>
    /// Two nulls are equal, and a null left side equals only null; otherwise Equals decides, and it
    /// returns false for a null right side.
    /// </summary>
    public static bool operator ==(TranslationNode a, TranslationNode b) {
        if(object.ReferenceEquals(a, null)) {
            return object.ReferenceEquals(b, null);
        }

        return a.Equals(b);
    }

    public static bool operator !=(TranslationNode a, TranslationNode b) {
        return !(a == b);
    }
    #endregion
}
