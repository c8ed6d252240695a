/*
 * Carries four values about a file being opened or saved: camera count, trial-format flag, depth
 * flag and file name; their setters are private, so only code inside this class can assign them.
 */
namespace telriNor
{
	public class OpenSaveParameters
	{
		#region CamerasCount
		private int camerasCount;
		public int CamerasCount
		{
			get { return camerasCount; }
			private set { camerasCount = value; }
		}
		#endregion

		#region IsTrialFormat
		private bool isTrialFormat;
		public bool IsTrialFormat
		{
			get { return isTrialFormat; }
			private set { isTrialFormat = value; }
		}
		#endregion

		#region IsDepth
		private bool isDepth;
		public bool IsDepth
		{
			get { return isDepth; }
			private set { isDepth = value; }
		}
		#endregion

		#region FileName
		private string fileName;
		public string FileName
		{
			get { return fileName; }
			private set { fileName = value; }
		}
		#endregion
	}
}
