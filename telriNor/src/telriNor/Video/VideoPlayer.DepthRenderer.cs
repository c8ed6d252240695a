namespace telriNor.Video
{
    public partial class VideoPlayer
    {
        private sealed partial class DepthRenderer
        {
            /// <summary>
            /// Unpacks 16-bit depth samples in millimetres into one Vector4 per pixel: the depth in
            /// metres in X, Y and Z, and W = 1 where a depth was measured.
            /// </summary>
            private void ConvertDepth(byte[] bits, int width, int height)
            {
                int count = width * height;
                if (depthData == null || depthData.Length < count * 4)
                    depthData = new float[count * 4];
                for (int i = 0; i < count; i++)
                {
                    int millimetres = bits[2 * i] | (bits[2 * i + 1] << 8);
                    float metres = millimetres / 1000f;
                    depthData[4 * i] = depthData[4 * i + 1] = depthData[4 * i + 2] = metres;
                    depthData[4 * i + 3] = millimetres > 0 ? 1f : 0f;
                }
            }
        }
    }
}
