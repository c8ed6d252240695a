// Stand-in for the licensing library's obfuscated validator (lz) and its result types (cq, at), not in
// the tree: it never finds a licence valid. It keeps the keys and values set into it; it decrypts
// nothing, loads no encrypted assembly and probes no hardware.
namespace Cylarel.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Xml;

	internal sealed class lz
	{
		string m_sActivationKey;
		string m_sUnlockKey;
		string m_sCustomProfile;
		at m_eCustomProfileMode;
		Dictionary<string, Attribute> m_oAttributes = new Dictionary<string, Attribute>();

		internal lz(License aoLicense, string asLicenseKey, string asLicenseParameters, object aoUnused, string asLicenseFile) { }

		static NotSupportedException NoDecryption() { return new NotSupportedException("The licensing library's decryption is not in the tree."); }

		// Decryption: none is done.
		internal static string ccb(string asComposed) { throw NoDecryption(); }
		internal string ccb(Stream aoEncrypted, string asCryptoKey) { throw NoDecryption(); }
		internal string ccb(string asEncrypted, string asCryptoKey) { throw NoDecryption(); }
		internal CryptoStream ccb(string asFileName, string asCryptoKey, out Stream aoInputStream) { aoInputStream = null; throw NoDecryption(); }
		internal Assembly ccb(string asEncryptedCode, string asCryptoKey, string asLanguage, string[] asaReferencedAssemblies) { throw NoDecryption(); }
		internal Assembly dhe(Stream aoFileStream, string asCryptoKey) { throw NoDecryption(); }
		internal Assembly dhf(string asFileName, string asCryptoKey) { throw NoDecryption(); }
		internal SymmetricAlgorithm dhc(string asLicenseKey) { throw NoDecryption(); }

		// Validation: nothing is ever found valid or allowed.
		internal void ccb(XmlDocument aoLicenseDoc) { }
		internal void ccb(bool abForceValidation) { }
		internal void ccb(Assembly aoCallingAssembly) { }
		internal void ccc(Assembly aoLicensedAssembly) { }
		internal void dhd(string asFeatureList) { }
		internal bool dho() { return false; }		// IsValid
		internal bool dhm() { return false; }		// IsMethodAllowed
		internal cq dhk() { return default(cq); }	// InvalidValidator

		// Values kept as set.
		internal string ccb() { return m_sActivationKey; }
		internal void ccc(string asActivationKey) { m_sActivationKey = asActivationKey; }
		internal string ccj() { return m_sUnlockKey; }
		internal void cce(string asUnlockKey) { m_sUnlockKey = asUnlockKey; }
		internal string ccd() { return m_sCustomProfile; }
		internal void ccd(string asCustomProfile) { m_sCustomProfile = asCustomProfile; }
		internal at dhi() { return m_eCustomProfileMode; }
		internal void ccb(at aeCustomProfileMode) { m_eCustomProfileMode = aeCustomProfileMode; }
		internal Dictionary<string, Attribute> dhg() { return m_oAttributes; }
		internal void ccb(Dictionary<string, Attribute> aoAttributes) { m_oAttributes = aoAttributes; }

		// Values that come from a licence document or a hardware probe: none here.
		internal string ccc() { return string.Empty; }	// CustomerID
		internal string cce() { return string.Empty; }	// HardwareProfile
		internal string ccf() { return string.Empty; }	// LicenseID
		internal string ccg() { return string.Empty; }	// ProductEdition
		internal string cch() { return string.Empty; }	// ProductID
		internal string cci() { return string.Empty; }	// SystemInfo
		internal string cck() { return string.Empty; }	// UserData
	}

	/// <summary>Which check found the licence invalid (License.InvalidValidator); its values are not in the tree.</summary>
	public enum cq { }

	/// <summary>How the custom hardware profile is used (License.CustomProfileMode); its values are not in the tree.</summary>
	public enum at { }
}
