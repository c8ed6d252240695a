// Stand-in for the licensing library's obfuscated protected storage (pg: registry or isolated storage)
// and its factory (cy), not in the tree: what is written is kept in memory for the life of the process;
// nothing reaches the registry or the disk.
namespace Cylarel.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Xml;

	internal sealed class pg
	{
		static readonly Dictionary<string, string> s_oStore = new Dictionary<string, string>();
		readonly string m_sKey;

		internal pg(string asKey) { m_sKey = asKey; }

		/// <summary>Reads a copy of the document last written under this key, or null.</summary>
		internal XmlDocument djr()
		{
			string lbhXml;
			lock (s_oStore)
				if (!s_oStore.TryGetValue(m_sKey, out lbhXml))
					return null;

			XmlDocument ooDoc = new XmlDocument();
			ooDoc.XmlResolver = null;
			ooDoc.LoadXml(lbhXml);
			return ooDoc;
		}

		/// <summary>Writes the document.</summary>
		internal void csa(XmlDocument aoDoc)
		{
			lock (s_oStore)
				s_oStore[m_sKey] = aoDoc.OuterXml;
		}

		/// <summary>Closes the storage; what was written stays.</summary>
		internal void csa() { }
	}

	internal static class cy
	{
		/// <summary>The storage key of a licence: its file name.</summary>
		internal static string akz(License aoLicense) { return aoLicense.LicenseKeyProvider.LicenseFileName; }

		/// <summary>License.ProtectedStorageInitException: opening memory never fails.</summary>
		internal static Exception akz() { return null; }
	}
}
