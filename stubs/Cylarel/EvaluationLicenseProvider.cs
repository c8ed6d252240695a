// Stand-in for the licensing library's licence provider (the factory that calls License's internal
// constructor), not in the tree. There is no licence file, key or signed document here: it builds the
// License from protected storage, where it first puts an evaluation document if storage holds none. The
// result is always in evaluation and, as the validator never finds a licence valid, never valid.
namespace Cylarel.Licensing
{
	using System;
	using System.ComponentModel;
	using System.Xml;

	internal sealed class EvaluationLicenseProvider : LicenseProvider
	{
		public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			SerializableLicenseKeyProvider ooKeyProvider = new SerializableLicenseKeyProvider();
			ooKeyProvider.m_sLicenseFileName = type.FullName + ".lic";
			ooKeyProvider.m_bDoLoadLicense = true;

			pg ooStorage = new pg(ooKeyProvider.LicenseFileName);
			if (ooStorage.djr() == null)
			{
				XmlDocument ooDoc = new XmlDocument();
				((XmlElement) ooDoc.AppendChild(ooDoc.CreateElement(q.ccb))).SetAttribute(q.cdd, bool.TrueString);	//Evaluation
				ooStorage.csa(ooDoc);
			}

			try
			{
				return new License(context ?? LicenseManager.CurrentContext, type, ooKeyProvider);
			}
			catch (Exception noe)
			{
				if (allowExceptions)
					throw new LicenseException(type, instance, noe.Message, noe);
				return null;
			}
		}
	}
}
