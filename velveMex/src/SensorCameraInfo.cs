/*
 * Holds a camera image size and converts pixel coordinates to fractions of that size and back.
 * Normalize divides by width or height. Denormalize multiplies and rounds to the nearest pixel, so
 * for width 640, x = 320 gives 0.5, and 0.5 gives 320 again.
 */
using System;

namespace velveMex
{
    public sealed class SensorCameraInfo
    {
        public readonly int Width;
        public readonly int Height;

        public SensorCameraInfo(int width, int height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Integer division rounds odd sizes down: width 641 gives CenterX 320.
        /// </summary>
        public int CenterX
        {
            get
            {
                return Width / 2;
            }
        }

        public int CenterY
        {
            get
            {
                return Height / 2;
            }
        }

        public double NormalizeX(int x)
        {
            return Normalize(x, Width);
        }

        public int DenormalizeX(double x)
        {
            return Denormalize(x, Width);
        }

        public double NormalizeY(int y)
        {
            return Normalize(y, Height);
        }

        public int DenormalizeY(double y)
        {
            return Denormalize(y, Height);
        }

        /// <summary>
        /// The cast to double keeps the fraction; without it 320 / 640 would be 0. A size of 0
        /// gives Infinity or NaN, not an exception.
        /// </summary>
        private static double Normalize(int value, int size)
        {
            return (double)value / size;
        }

        /// <summary>
        /// Math.Round rounds ties to even: for size 4 and value 0.625, the product 2.5 becomes 2.
        /// </summary>
        private static int Denormalize(double value, int size)
        {
            return (int)Math.Round(value * size);
        }
    }
}
