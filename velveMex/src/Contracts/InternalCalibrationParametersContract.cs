/*
 * Pairs with IInternalCalibrationParameters through the Code Contracts attributes so that the
 * contract tooling has a class to read for the interface's members. The class is abstract and
 * internal, so no caller outside the assembly can reference it and no code can create an instance
 * directly. Each getter throws NotImplementedException and makes no Contract calls.
 */
using System;
using System.Diagnostics.Contracts;

namespace velveMex.Contracts
{
    /// <summary>
    /// ContractClassFor must name the interface that names this class in its own ContractClass
    /// attribute; the tooling rejects a pair that does not point both ways.
    /// </summary>
    [ContractClassFor(typeof(IInternalCalibrationParameters))]
    internal abstract class InternalCalibrationParametersContract : IInternalCalibrationParameters
    {
        /// <summary>
        /// A getter body here is only read by the contract tooling and is never run, so the thrown
        /// exception only fills the required return path.
        /// </summary>
        public double DepthCameraHorizontalFieldOfViewInDegrees
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double DepthCameraVerticalFieldOfViewInDegrees
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double ColorCameraHorizontalFieldOfViewInDegrees
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double ColorCameraVerticalFieldOfViewInDegrees
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double ColorCameraHorizontalShiftOfOpticalCenter
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double ColorCameraVerticalShiftOfOpticalCenter
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double ColorCameraRotationAroundZInDegrees
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public double DistanceBetweenCamerasInMeters
        {
            get
            {
                throw new NotImplementedException();
            }
        }
    }
}
