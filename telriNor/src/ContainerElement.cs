/*
 * Wraps one CalibrationPair inside an XML element whose name the caller chooses. Reading expects
 * that element, then hands its children to ReadChildElements with a single handler that builds the
 * pair from the reader. Writing emits the element around the content through WriteObject. Equality
 * and hashing combine the content with the element name.
 */
using System;
using System.Collections.Generic;
using System.Xml;

sealed class ContainerElement : XmlDocumentBase
{
    private string elementName;
    private CalibrationPair content;

    public ContainerElement(string elementName)
    {
        this.elementName = elementName;
    }

    public ContainerElement(XmlReader r, string elementName)
    {
        // The name is stored before the null check, so it is set even when the constructor throws.
        this.elementName = elementName;

        if (r == null)
        {
            throw new ArgumentNullException("r");
        }

        XmlDocumentBase.ExpectElement(r, elementName);

        Dictionary<string, Action> handlers = new Dictionary<string, Action>();
        // The handler writes through SetContent, so each time it runs it replaces any content read
        // before.
        handlers.Add(StringLookup.LoadString(-1634214927), () => this.SetContent(new CalibrationPair(r)));
        XmlDocumentBase.ReadChildElements(r, handlers);
    }

    public CalibrationPair GetContent()
    {
        return this.content;
    }

    public void SetContent(CalibrationPair value)
    {
        this.content = value;
    }

    #region I/O

    public override void WriteXml(XmlWriter w)
    {
        if (w == null)
        {
            throw new ArgumentNullException("w");
        }

        w.WriteStartElement(this.elementName);
        XmlDocumentBase.WriteObject(w, this.GetContent());
        w.WriteEndElement();
    }

    #endregion

    #region Equality

    public override bool Equals(object obj)
    {
        ContainerElement other = obj as ContainerElement;

        if (object.ReferenceEquals(other, null))
        {
            return false;
        }

        return
            other.GetContent() == this.GetContent() &&
            other.elementName == this.elementName;
    }

    public override int GetHashCode()
    {
        // A null content hashes as 0 and a null name as the empty string's hash, so GetHashCode
        // works for a default-constructed element.
        int contentHash = this.GetContent() == null ? 0 : this.GetContent().GetHashCode();
        return contentHash ^ (this.elementName ?? string.Empty).GetHashCode();
    }

    public static bool operator ==(ContainerElement left, ContainerElement right)
    {
        // Two null references are equal; a null left side never calls Equals, which keeps the
        // operator from throwing.
        if (object.ReferenceEquals(left, null))
        {
            return object.ReferenceEquals(right, null);
        }
        else
        {
            return left.Equals(right);
        }
    }

    public static bool operator !=(ContainerElement left, ContainerElement right)
    {
        return !(left == right);
    }

    #endregion
}
