using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class XmlConfigElement : XmlDocumentBase
{
    private TextValue m_config;

    public XmlConfigElement(XmlReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }

        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634213613));
        Dictionary<string, Action> handlers = new Dictionary<string, Action>();
        // The lambda captures reader, so TextValue reads from wherever the reader stands when
        // the handler runs. Each run replaces m_config, so the last one read is kept.
        handlers.Add(StringLookup.LoadString(-1634216275), () => SetConfig(new TextValue(reader)));
        XmlDocumentBase.ReadChildElements(reader, handlers);
    }

    public TextValue Config()
    {
        return m_config;
    }

    public void SetConfig(TextValue value)
    {
        m_config = value;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }

        writer.WriteStartElement(StringLookup.LoadString(-1634213613));
        XmlDocumentBase.WriteObject(writer, Config());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        XmlConfigElement other = obj as XmlConfigElement;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }
        // Configs are compared with TextValue's ==, and GetHashCode must agree with it for
        // hashing to stay consistent.
        return other.Config() == Config();
    }

    public override int GetHashCode()
    {
        if (Config() == null)
        {
            return 0;
        }
        return Config().GetHashCode();
    }

    /// <summary>
    /// Two nulls are equal and a single null is not; otherwise Equals decides.
    /// </summary>
    public static bool operator ==(XmlConfigElement left, XmlConfigElement right)
    {
        if (object.ReferenceEquals(left, null))
        {
            return object.ReferenceEquals(right, null);
        }
        return left.Equals(right);
    }

    public static bool operator !=(XmlConfigElement left, XmlConfigElement right)
    {
        return !(left == right);
    }
}
