/*
 * Implements the calibration interface with settable auto-properties and publishes a shared
 * Default instance. Its ToString output comes from
 * InternalCalibrationParametersExtensions.FormatAsString, so text formatting lives in that class
 * and not here.
 */
namespace velveMex
{
    public class InternalCalibrationParameters : IInternalCalibrationParameters
    {
        /// <summary>
        /// Default is one static instance shared by every caller. Its static type is the interface,
        /// which hides the setters, but a cast to InternalCalibrationParameters would reach them
        /// and change the values for all users. The depth view is 58.5 by 45.6 degrees, the color
        /// view is 62.5 by 49.2 degrees, only the vertical optical-center shift is nonzero at
        /// 0.048, and the cameras are 0.025 meters apart.
        /// </summary>
        public static readonly IInternalCalibrationParameters
            Default = new InternalCalibrationParameters
                          {
                              DepthCameraHorizontalFieldOfViewInDegrees = 58.5,
                              DepthCameraVerticalFieldOfViewInDegrees = 45.6,
                              ColorCameraHorizontalFieldOfViewInDegrees = 62.5,
                              ColorCameraVerticalFieldOfViewInDegrees = 49.2,
                              ColorCameraHorizontalShiftOfOpticalCenter = 0.0,
                              ColorCameraVerticalShiftOfOpticalCenter = 0.048,
                              ColorCameraRotationAroundZInDegrees = 0.0,
                              DistanceBetweenCamerasInMeters = 0.025
                          };

        /// <summary>
        /// An instance built without an initializer leaves every property at 0.0.
        /// </summary>
        public double DepthCameraHorizontalFieldOfViewInDegrees
        {
            get;
            set;
        }

        public double DepthCameraVerticalFieldOfViewInDegrees
        {
            get;
            set;
        }

        public double ColorCameraHorizontalFieldOfViewInDegrees
        {
            get;
            set;
        }

        public double ColorCameraVerticalFieldOfViewInDegrees
        {
            get;
            set;
        }

        public double ColorCameraHorizontalShiftOfOpticalCenter
        {
            get;
            set;
        }

        public double ColorCameraVerticalShiftOfOpticalCenter
        {
            get;
            set;
        }

        public double ColorCameraRotationAroundZInDegrees
        {
            get;
            set;
        }

        public double DistanceBetweenCamerasInMeters
        {
            get;
            set;
        }

        /// <summary>
        /// Passing this instance to the extension method keeps ToString consistent with that shared
        /// formatter.
        /// </summary>
        public override string ToString()
        {
            return InternalCalibrationParametersExtensions.FormatAsString(this);
        }
    }
}
