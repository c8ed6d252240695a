/*
 * XML element holding a single string attribute, readable from and writable to XML, with equality
 * and hashing based on that string alone.
 */
using System;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class NamedValueElement : XmlDocumentBase
{
    private string value;

    public NamedValueElement()
    {
    }

    public NamedValueElement(XmlReader reader)
    {
        // Reads the attribute, then Skip moves the reader past the whole element, so any content
        // inside it is ignored.
        ExpectElement(reader, StringLookup.LoadString(-1634212812));
        SetValue(ReadStringAttribute(reader, StringLookup.LoadString(-1634212298), false));
        reader.Skip();
    }

    public string GetValue()
    {
        return this.value;
    }

    public void SetValue(string newValue)
    {
        this.value = newValue;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }
        writer.WriteStartElement(StringLookup.LoadString(-1634212812));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634212298), this.GetValue());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        NamedValueElement other = obj as NamedValueElement;
        // Any object that is not a NamedValueElement, including null, compares unequal.
        if ((object)other == null)
        {
            return false;
        }
        return other.GetValue() == this.GetValue();
    }

    public override int GetHashCode()
    {
        // A null value hashes like an empty string, while Equals still tells the two apart.
        string text = this.GetValue() ?? string.Empty;
        return text.GetHashCode();
    }

    public static bool operator ==(NamedValueElement left, NamedValueElement right)
    {
        // The object cast avoids calling this operator recursively, and two nulls are equal.
        if ((object)left == null)
        {
            return (object)right == null;
        }
        return left.Equals(right);
    }

    public static bool operator !=(NamedValueElement left, NamedValueElement right)
    {
        return !(left == right);
    }
}
