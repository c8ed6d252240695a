// Stand-in for ClickOnce's System.Deployment.Application.ApplicationDeployment (System.Deployment.dll of
// the .NET Framework, absent from .NET 10): only the members the project calls. The program is never
// network-deployed, so, as in ClickOnce, CurrentDeployment has nothing to return.
namespace System.Deployment.Application
{
	public sealed class ApplicationDeployment
	{
		ApplicationDeployment() { }

		public static bool IsNetworkDeployed { get { return false; } }

		public static ApplicationDeployment CurrentDeployment { get { throw new InvalidOperationException( "The application is not network-deployed." ); } }

		public Version CurrentVersion { get { return null; } }

		public bool IsFirstRun { get { return false; } }
	}
}
