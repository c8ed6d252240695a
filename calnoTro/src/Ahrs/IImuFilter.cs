/*
 * Exposes a settable rotation quaternion and an Update fed timed accelerometer and gyroscope
 * vectors.
 */
using System;
namespace calnoTro.Ahrs
{
	public interface IImuFilter
	{
		Quaternion CurrentRotation
		{
			get;
			set;
		}
		bool Update(TimeSpan moment, Vector3d accel, Vector3d gyro);
	}
}
