namespace calnoTro
{
	/// <summary>
	/// Rotation quaternion W + Xi + Yj + Zk, as held by IImuFilter.CurrentRotation. Only the
	/// components are provided; default(Quaternion) is all zeros, not the identity rotation.
	/// </summary>
	public struct Quaternion
	{
		public double X;
		public double Y;
		public double Z;
		public double W;
		public Quaternion(double x, double y, double z, double w)
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
			this.W = w;
		}
	}
}
