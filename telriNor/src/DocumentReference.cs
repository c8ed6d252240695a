/*
 * Reads one XML element into a label attribute and optional calibration and filter children, and
 * writes them back under the same element and attribute names, so a parsed reference can be
 * written out again. Equality and hashing compare those three values.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class DocumentReference : XmlDocumentBase
{
    private string m_label;
    private XmlConfigElement m_calibration;
    private XmlElementWrapper m_filter;

    public DocumentReference(XmlReader xmlReader)
    {
        if (xmlReader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }

        // The element name checked here is the one WriteXml opens, and the attribute name below is
        // the one it writes, which keeps reading and writing in step.
        ExpectElement(xmlReader, StringLookup.LoadString(-1634213632));
        SetLabel(ReadStringAttribute(xmlReader, StringLookup.LoadString(-1634215142), true));

        // Each handler builds its child object from the same reader at its current position. A
        // child name that never appears leaves its field null.
        var elementOpenHandlers = new Dictionary<string, Action>();
        elementOpenHandlers.Add(StringLookup.LoadString(-1634213613), () => SetCalibration(new XmlConfigElement(xmlReader)));
        elementOpenHandlers.Add(StringLookup.LoadString(-1634213533), () => SetFilter(new XmlElementWrapper(xmlReader)));
        ReadChildElements(xmlReader, elementOpenHandlers);
    }

    public string GetLabel()
    {
        return m_label;
    }

    public void SetLabel(string value)
    {
        m_label = value;
    }

    public XmlConfigElement GetCalibration()
    {
        return m_calibration;
    }

    public void SetCalibration(XmlConfigElement value)
    {
        m_calibration = value;
    }

    public XmlElementWrapper GetFilter()
    {
        return m_filter;
    }

    public void SetFilter(XmlElementWrapper value)
    {
        m_filter = value;
    }

    public override void WriteXml(XmlWriter xmlWriter)
    {
        if (xmlWriter == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }

        xmlWriter.WriteStartElement(StringLookup.LoadString(-1634213632));
        WriteStringAttribute(xmlWriter, StringLookup.LoadString(-1634215142), GetLabel());
        // Calibration is always written before filter, whatever order the children were read in.
        WriteObject(xmlWriter, GetCalibration());
        WriteObject(xmlWriter, GetFilter());
        xmlWriter.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var right = obj as DocumentReference;
        // Labels are compared with ordinal string equality. Calibration and filter are compared
        // with their own == operators.
        return !ReferenceEquals(right, null)
            && right.GetLabel() == GetLabel() && right.GetCalibration() == GetCalibration() && right.GetFilter() == GetFilter();
    }

    public override int GetHashCode()
    {
        // Null parts hash as 0, so two references with the same null parts get equal hashes, as
        // Equals requires.
        return (GetLabel() ?? string.Empty).GetHashCode() ^ (GetCalibration() == null ? 0 : GetCalibration().GetHashCode()) ^ (GetFilter() == null ? 0 : GetFilter().GetHashCode());
    }

    public static bool operator ==(DocumentReference left, DocumentReference right)
    {
        // A null left operand equals only a null right operand. Otherwise Equals decides, and it
        // returns false for a null right operand.
        return ReferenceEquals(left, null)
            ? ReferenceEquals(right, null)
            : left.Equals(right);
    }

    public static bool operator !=(DocumentReference left, DocumentReference right)
    {
        return !(left == right);
    }
}
