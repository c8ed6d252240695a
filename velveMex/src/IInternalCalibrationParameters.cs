/*
 * Declares read-only calibration values for a depth camera and a color camera: fields of view in
 * degrees, color optical-center shifts, color rotation about Z, and the distance between the
 * cameras in meters.
 */
using System.Diagnostics.Contracts;

using velveMex.Contracts;

namespace velveMex
{
    /// <summary>
    /// Points Code Contracts at InternalCalibrationParametersContract, which is why the Contracts
    /// namespace is imported.
    /// </summary>
    [ContractClass(typeof(InternalCalibrationParametersContract))]
    public interface IInternalCalibrationParameters
    {
        double DepthCameraHorizontalFieldOfViewInDegrees { get; }
        double DepthCameraVerticalFieldOfViewInDegrees { get; }
        double ColorCameraHorizontalFieldOfViewInDegrees { get; }
        double ColorCameraVerticalFieldOfViewInDegrees { get; }
        double ColorCameraHorizontalShiftOfOpticalCenter { get; }
        double ColorCameraVerticalShiftOfOpticalCenter { get; }
        double ColorCameraRotationAroundZInDegrees { get; }
        double DistanceBetweenCamerasInMeters { get; }
    }
}
