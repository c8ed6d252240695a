/*
 * Copies the settings of any ILicenseKeyProvider into public fields so they can be turned into XML
 * text with XmlSerializer and read back. The copy constructor fills every field from the source
 * provider and stores the source's assembly-qualified type name. ToXml and FromXml convert between
 * a string and an instance, and the interface properties return the stored fields.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cylarel.Licensing
{
    public class SerializableLicenseKeyProvider : ILicenseKeyProvider
    {
        /// <summary>
        /// The fields are public because XmlSerializer writes only public read/write members, and
        /// the interface properties below are get-only, so these fields are what carry the state
        /// through XML.
        /// </summary>
        public bool m_bBypassExpirationCheck;
        public bool m_bBypassSignatureForEmbedded;
        public bool m_bDoLoadLicense;
        public bool m_bEmbeddedOnly;
        public bool m_bUseMachineKeyStore;
        public bool m_bUseMachineProtectedStorage;
        public int m_iProtectedStorage;
        public int m_iServiceIndex;
        public string m_sLicenseFileName;
        public string m_sLicenseKey;
        public string m_sLicenseParameters;
        public string m_sOrigin;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the instance inside
        /// FromXml.
        /// </summary>
        public SerializableLicenseKeyProvider()
        {
        }

        public SerializableLicenseKeyProvider(ILicenseKeyProvider aoILicenseKeyProvider)
        {
            m_sLicenseParameters = aoILicenseKeyProvider.LicenseParameters;
            m_sLicenseKey = aoILicenseKeyProvider.LicenseKey;
            m_sLicenseFileName = aoILicenseKeyProvider.LicenseFileName;
            m_bBypassExpirationCheck = aoILicenseKeyProvider.BypassExpirationCheck;
            m_bUseMachineKeyStore = aoILicenseKeyProvider.UseMachineKeyStore;
            m_bEmbeddedOnly = aoILicenseKeyProvider.EmbeddedOnly;
            m_bBypassSignatureForEmbedded = aoILicenseKeyProvider.BypassSignatureForEmbedded;
            m_iServiceIndex = aoILicenseKeyProvider.ServiceIndex;
            m_iProtectedStorage = aoILicenseKeyProvider.ProtectedStorage;
            m_bUseMachineProtectedStorage = aoILicenseKeyProvider.UseMachineProtectedStorage;
            m_bDoLoadLicense = aoILicenseKeyProvider.DoLoadLicense;

            // Stores the source provider's assembly-qualified type name, which is serialized along
            // with the copied settings.
            m_sOrigin = aoILicenseKeyProvider.GetType().AssemblyQualifiedName;
        }

        /// <summary>
        /// Reads XML in the form ToXml produces; if the root element does not match this type or
        /// the text is malformed, Deserialize throws InvalidOperationException.
        /// </summary>
        public static SerializableLicenseKeyProvider FromXml(string asSource)
        {
            var serializer = new XmlSerializer(typeof (SerializableLicenseKeyProvider));
            return ((SerializableLicenseKeyProvider) (serializer.Deserialize(XmlReader.Create(new StringReader(asSource)))));
        }

        public string ToXml()
        {
            var serializer = new XmlSerializer(typeof (SerializableLicenseKeyProvider));
            var builder = new StringBuilder();
            // Because StringWriter reports a Unicode encoding, the XML declaration that ToXml
            // writes says utf-16.
            var writer = new StringWriter(builder);
            serializer.Serialize(writer, this);
            writer.Close();
            return builder.ToString();
        }

        #region ILicenseKeyProvider Members

        public bool BypassExpirationCheck
        {
            get { return m_bBypassExpirationCheck; }
        }

        public bool BypassSignatureForEmbedded
        {
            get { return m_bBypassSignatureForEmbedded; }
        }

        public bool DoLoadLicense
        {
            get { return m_bDoLoadLicense; }
        }

        /// <summary>
        /// Returns null whatever the source provider held, since no field stores an assembly and
        /// the constructor does not copy this property.
        /// </summary>
        public Assembly EmbeddedLicenseAssembly
        {
            get { return null; }
        }

        public bool EmbeddedOnly
        {
            get { return m_bEmbeddedOnly; }
        }

        public string LicenseFileName
        {
            get { return m_sLicenseFileName; }
        }

        public string LicenseKey
        {
            get { return m_sLicenseKey; }
        }

        public string LicenseParameters
        {
            get { return m_sLicenseParameters; }
        }

        public int ProtectedStorage
        {
            get { return m_iProtectedStorage; }
        }

        public int ServiceIndex
        {
            get { return m_iServiceIndex; }
        }

        public bool UseMachineKeyStore
        {
            get { return m_bUseMachineKeyStore; }
        }

        public bool UseMachineProtectedStorage
        {
            get { return m_bUseMachineProtectedStorage; }
        }

        #endregion
    }
}
