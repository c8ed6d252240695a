/*
 * Estimates a surface normal for each depth-map pixel by fitting the points in a square window
 * around it. For every pixel at least halfLength away from each edge, it gathers up to
 * (2·halfLength+1)² window points. When a mask is applied, a stable centre pixel gathers nothing
 * and stable neighbours are left out. With enough points it runs LeastSquareRoot.ApplyFor3dZ and
 * stores the normalized vector (CoeffX, CoeffY, −1); otherwise it stores zero. Normals are stored
 * row-major with index x + y·Width, the layout both getters use, and ComputeNormals never writes
 * the border pixels.
 */
using System;
using Microsoft.Xna.Framework;
using calnoTro;

internal sealed class NormalField
{
    public readonly int Width;
    public readonly int Height;
    private readonly int halfLength;
    private readonly Vector3d[] normals;

    #region Constructions

    public NormalField(int aSourceWidth, int aSourceHeight, int aHalfLength)
    {
        if (aSourceWidth < 1)
            throw new ArgumentOutOfRangeException("aSourceWidth");

        if (aSourceHeight < 1)
            throw new ArgumentOutOfRangeException("aSourceHeight");

        if (aHalfLength < 1)
            throw new ArgumentOutOfRangeException("aHalfLength");

        this.Width = aSourceWidth;
        this.Height = aSourceHeight;
        this.halfLength = aHalfLength;

        // One normal slot per source pixel; the source's width and height must match these for
        // ComputeNormals to accept it.
        this.normals = new Vector3d[aSourceWidth * aSourceHeight];
    }

    #endregion

    #region Methods

    public void ComputeNormals(DepthMap aSource, bool aApplyMask)
    {
        if (aSource == null)
            throw new ArgumentException("aSource");

        if (aSource.Width != this.Width)
            throw new ArgumentOutOfRangeException("aSource.Width");

        if (aSource.Height != this.Height)
            throw new ArgumentOutOfRangeException("aSource.Height");

        // Points in a full window: halfLength 1 gives 3·3 = 9.
        int windowLength = this.halfLength * 2 + 1;
        windowLength *= windowLength;

        var source = new Vector3d[windowLength];

        // The loop bounds keep every window inside the map, so px and py never leave the image.
        for (int j = this.halfLength; j < this.Height - this.halfLength; ++j)
        {
            for (int i = this.halfLength; i < this.Width - this.halfLength; ++i)
            {
                int count = 0;

                // With the mask on, a stable centre pixel skips the gather, leaving count at 0, so
                // its normal becomes zero.
                if (aApplyMask == false || aSource.IsStable(i + j * this.Width) == false)
                {
                    for (int ny = -this.halfLength; ny <= this.halfLength; ++ny)
                    {
                        int py = j + ny;
                        int pj = py * this.Width;

                        for (int nx = -this.halfLength; nx <= this.halfLength; ++nx)
                        {
                            int px = i + nx;
                            int pi = pj + px;

                            if (aApplyMask == false || aSource.IsStable(pi) == false)
                            {
                                source[count] = aSource.GetPoint(px, py);
                                ++count;
                            }
                        }
                    }
                }

                // At least a third of a full window must be usable: with 9 slots, 9/3 = 3 in
                // integer division, so 4 or more points are needed.
                if (count > source.Length / 3)
                {
                    var regression = LeastSquareRoot.ApplyFor3dZ(source, null, count);
                    // The coefficient pair with −1 as the third component is normalized below, so
                    // the stored normal has unit length.
                    var v = new Vector3d(regression.CoeffX, regression.CoeffY, -1.0);

                    v = v.Normalize();
                    this.normals[i + j * this.Width] = v;
                }
                else
                {
                    this.normals[i + j * this.Width] = Vector3d.Zero;
                }
            }
        }
    }

    public Vector3d GetNormalByIndex(int aIndex)
    {
        return this.normals[aIndex];
    }

    public Vector3d GetNormalAt(int aX, int aY)
    {
        return this.normals[aX + aY * this.Width];
    }

    #endregion
}
