/*
 * Carries the summary figures of a multi-camera calibration: median and average reprojection error
 * and the percentage of bad markers, exposed as read-write properties together with a copy method.
 */
namespace telriNor.Optics
{
    using Microsoft.Xna.Framework;
    using System;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Runtime.Serialization;

    [Serializable]
    public class MultiCameraSystemCalibrationStatistics
    {
        /// <summary>
        /// OptionalField lets binary deserialization succeed on data written without these fields,
        /// leaving the missing values at 0.
        /// </summary>
        [OptionalField]
        float medianReprojectionError;

        [OptionalField]
        float averageReprojectionError;

        [OptionalField]
        float badMarkerPercent;

        public float MedianReprojectionError
        {
            get { return medianReprojectionError; }
            set { medianReprojectionError = value; }
        }

        public float AverageReprojectionError
        {
            get { return averageReprojectionError; }
            set { averageReprojectionError = value; }
        }

        public float BadMarkerPercent
        {
            get { return badMarkerPercent; }
            set { badMarkerPercent = value; }
        }

        public MultiCameraSystemCalibrationStatistics()
        {

        }

        /// <summary>
        /// This is a shallow copy, but every field is a float, so the copy is fully independent.
        /// </summary>
        public MultiCameraSystemCalibrationStatistics Clone()
        {
            return MemberwiseClone() as MultiCameraSystemCalibrationStatistics;
        }
    }
}
