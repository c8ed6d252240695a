/*
 * Declares a mapping from a depth-image position and depth to a color-image position.
 */
using System;

namespace velveMex
{
    public interface IDepthToColorMapper
    {
        /// <summary>
        /// The depth arrives as a signed 16-bit value, and both color coordinates return through
        /// out parameters.
        /// </summary>
        void Map(int depthX, int depthY, Int16 depthInMm, out int colorX, out int colorY);
    }
}
