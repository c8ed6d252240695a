/*
 * Reads and writes a SerializableTransform under one element name from StringLookup, clearing the
 * label before each write.
 */
using System.Xml;

sealed class SettingsXmlWriter : SerializableTransform
{	
	public SettingsXmlWriter()
	{
	}

	public SettingsXmlWriter(XmlReader reader) : base(reader, StringLookup.LoadString(-1634215123))
	{
	}

	public override void WriteXml(XmlWriter xmlWriter)
	{
		SetLabel(null);
		WriteXml(xmlWriter, StringLookup.LoadString(-1634215123));
	}
}
