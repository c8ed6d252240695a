using System.Xml;

sealed class SettingsXmlWriter : SerializableTransform
{	
	public override void WriteSettingsXml(XmlWriter xmlWriter)
	{
		emf(null);
		// Writes the XML under a name loaded from the string table.
		WriteXml(xmlWriter, StringLookup.LoadString(-1634215123));
	}
}
