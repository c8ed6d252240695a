// Stand-in for the licensing library's ILicenseKeyProvider, not in the tree. `cl`, the type License.cs
// takes and returns, is this same interface under its obfuscated name.
global using cl = Cylarel.Licensing.ILicenseKeyProvider;

namespace Cylarel.Licensing
{
	using System.Reflection;

	public interface ILicenseKeyProvider
	{
		bool BypassExpirationCheck { get; }
		bool BypassSignatureForEmbedded { get; }
		bool DoLoadLicense { get; }
		Assembly EmbeddedLicenseAssembly { get; }
		bool EmbeddedOnly { get; }
		string LicenseFileName { get; }
		string LicenseKey { get; }
		string LicenseParameters { get; }
		int ProtectedStorage { get; }
		int ServiceIndex { get; }
		bool UseMachineKeyStore { get; }
		bool UseMachineProtectedStorage { get; }
	}
}
