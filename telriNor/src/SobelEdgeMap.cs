using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class SobelEdgeMap
    {
    #region Constructors

    public SobelEdgeMap(int width, int height) {
        this.Width = width;
        this.Height = height;

        results = new int[width*height];
    }
    #endregion

    #region Methods
    public void Reset() {
        for (int i = 0; i < results.Length; ++i)
        {
            results[i] = int.MinValue;
        }

        // Bounds start inverted so the first gradient sets both.
        SetMinMagnitude(int.MaxValue);
        SetMaxMagnitude(int.MinValue);
    }

    public void ComputeEdges(DepthMap d) {
        if (d == null) {
            throw new ArgumentNullException("d");
        }

        Reset();

        ComputeEdgesInRegion(d, 0, 0, d.Width, d.Height);
    }

    public void ComputeEdgesInRegion(DepthMap d,
        int x, int y, int width, int height) {
        if(d == null) {
            throw new ArgumentNullException("d");
        }

        if(d.Width != this.Width) {
            throw new ArgumentOutOfRangeException("width of provided bitmap does not match");
        }

        if(d.Height != this.Height) {
            throw new ArgumentOutOfRangeException("height of provided bitmap does not match");
        }

        // Region is clamped to 1..size-2 so the 3x3 kernel stays inside; row 0, column 0 and the
        // last row and column keep int.MinValue.
        int fromY = Math.Max(1, y);
        int toY = Math.Min(this.Height - 1, y + height);

        int fromX = Math.Max(1, x);
        int toX = Math.Min(this.Width - 1, x + width);

        for (int j = fromY; j < toY; ++j) {
            for (int i = fromX; i < toX; ++i) {
                int indexCenter = i + j * this.Width;
                // int.MinValue marks a pixel not yet computed, so overlapping regions are computed
                // once. Call Reset before reusing the map for a new depth map, or old values stay.
                if (results[indexCenter] != int.MinValue) {
                    continue;
                }

                int
                    sum_x = -d.Depths[indexCenter - 1 - this.Width] - 2 * d.Depths[indexCenter - 1] - d.Depths[indexCenter - 1 + this.Width] +
                    d.Depths[indexCenter + 1 - this.Width] + 2 * d.Depths[indexCenter + 1] + d.Depths[indexCenter + 1 + this.Width];
                int
                    sum_y = -d.Depths[indexCenter - 1 - this.Width] - 2 * d.Depths[indexCenter - this.Width] - d.Depths[indexCenter + 1 - this.Width]
                    + d.Depths[indexCenter - 1 + this.Width] + 2 * d.Depths[indexCenter + this.Width] + d.Depths[indexCenter + 1 + this.Width];

                // Int arithmetic: each component must stay below 32768 in magnitude for the sum of
                // squares to fit. Example: a vertical step from 0 to 10 gives sum_x 40, sum_y 0,
                // gradient 40.
                int gradient = (int)Math.Round(Math.Sqrt(sum_x * sum_x + sum_y * sum_y));
                results[indexCenter] = gradient;

                if(gradient > GetMaxMagnitude()) {
                    SetMaxMagnitude(gradient);
                }

                if(gradient < GetMinMagnitude()) {
                    SetMinMagnitude(gradient);
                }
            }
        }

    }

    public int GetMagnitude(int x, int y) {
        return results[x + y * Width];
    }

    public int GetMagnitudeByIndex(int index) {
        return results[index];
    }

    public int GetMinMagnitude() {
        return minimum;
    }

    private void SetMinMagnitude(int value) {
        minimum = value;
    }

    public int GetMaxMagnitude() {
        return maximum;
    }

    private void SetMaxMagnitude(int value) {
        maximum = value;
    }
    #endregion

    #region Fields
    public readonly int Width;
    public readonly int Height;
    private readonly int[] results;

    private int minimum;
    private int maximum;
    #endregion
}
