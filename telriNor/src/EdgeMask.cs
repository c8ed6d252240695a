/*
 * Flags depth-map pixels that lie on edges. ComputeMask uses a 3x3 window to count neighbours with
 * similar depth and the same reliability flag, and stores a yes/no per pixel in a row-major array
 * that IsMarked and IsMarkedAt read back.
 */
using System;

internal sealed class EdgeMask
{
    public readonly int Width;
    public readonly int Height;
    private readonly bool[] marks;
    public EdgeMask(int width, int height)
    {
        this.Width = width;
        this.Height = height;
        this.marks = new bool[width * height];
    }
    public void ComputeMask(DepthMap a)
    {
        // The depth map must match the mask's size, because both are indexed with the same width.
        if (a == null) { throw new System.ArgumentNullException(StringLookup.LoadString(-1634236280)); }
        if (a.Width != this.Width) { throw new System.ArgumentOutOfRangeException(StringLookup.LoadString(-1634236225)); }
        if (a.Height != this.Height) { throw new System.ArgumentOutOfRangeException(StringLookup.LoadString(-1634236176)); }
        // Border pixels are skipped and never written, so they stay unmarked; a map narrower or
        // shorter than 3 leaves the whole mask false.
        for (int i = 1; i < this.Height - 1; i++)
        {
            for (int j = 1; j < this.Width - 1; j++)
            {
                short v = a.Depths[j + i * this.Width];
                bool m = a.IsUnreliable(j, i);
                int c = 0;
                for (int k = -1; k <= 1; k++)
                {
                    for (int l = -1; l <= 1; l++)
                    {
                        short u = a.Depths[j + l + (i + k) * this.Width];
                        bool n = a.IsUnreliable(j + l, i + k);
                        // A neighbour counts when its depth is within 99 of the centre and its
                        // reliability flag matches; the centre always counts itself, so c runs
                        // from 1 to 9.
                        if (System.Math.Abs(u - v) < 100 && m == n)
                        {
                            c++;
                        }
                    }
                }
                // Marked pixels have non-zero depth and one to six similar neighbours; a flat
                // region (c = 9) or a lone pixel (c = 1) stays unmarked.
                this.marks[j + i * this.Width] = ((v != 0) && (c >= 2 && c <= 7));
            }
        }
    }
    public bool IsMarked(int x, int y)
    {
        // Uses the same row-major index x + y·Width that ComputeMask writes.
        return this.marks[x + y * Width];
    }
    public bool IsMarkedAt(int index)
    {
        return this.marks[index];
    }
}
