/*
 * Stores a grid of 16-bit depth samples plus a second grid of equal size. It converts between
 * pixel coordinates and 3D points using per-pixel scales derived from the fields of view.
 * SnapshotDepths copies the current depths into the second grid so IsStable can compare each
 * sample against that copy. Maps can be saved and loaded in a binary layout and halved in size by
 * averaging 2x2 blocks.
 */
using Point2d = calnoTro.Point2d;
using Vector2d = calnoTro.Vector2d;
using Vector3d = calnoTro.Vector3d;

internal sealed class DepthMap {
    public readonly int Width;
    public readonly int Height;
    public readonly double HorizontalFov;
    public readonly double VerticalFov;
    public readonly short[] Depths;
    /// <summary>
    /// Same length as Depths; SnapshotDepths fills it with a copy of the depths, and the stability
    /// check compares against it.
    /// </summary>
    public readonly short[] Deviations;
    private readonly double horizontalScale;
    private readonly double verticalScale;

    public DepthMap(int width, int height, double horizontalFov, double verticalFov) {
        if (width < 1) {
            throw new System.ArgumentOutOfRangeException(StringLookup.LoadString(-1634236261));
        }

        if (height < 1) {
            throw new System.ArgumentOutOfRangeException(StringLookup.LoadString(-1634236177));
        }

        Width = width;
        Height = height;
        HorizontalFov = horizontalFov;
        VerticalFov = verticalFov;
        Depths = new short[width * height];
        Deviations = new short[Depths.Length];
        // View-plane width per pixel at unit distance. A 90-degree field over 640 pixels gives
        // tan(45°) * 2 / 640 = 0.003125.
        horizontalScale = System.Math.Tan(System.Math.PI * horizontalFov / 360d) * 2d / width;
        verticalScale = System.Math.Tan(System.Math.PI * verticalFov / 360d) * 2d / height;
    }

    public static DepthMap CreateHalfSize(DepthMap source) {
        if (source == null) {
            throw new System.ArgumentNullException(StringLookup.LoadString(-1634236280));
        }

        // Integer halving truncates, and a source 1 pixel wide or high yields 0, which the
        // constructor rejects.
        return new DepthMap(source.Width / 2, source.Height / 2, source.HorizontalFov, source.VerticalFov);
    }

    public Vector3d GetPoint(int x, int y) {
        if (x < 0 || x >= Width || y < 0 || y >= Height) {
            // Out-of-range pixels return a default-constructed point instead of throwing.
            return new Vector3d();
        }
        short depth = Depths[x + y * Width];
        Vector3d point = new Vector3d();
        // Depth is divided by 1000. With the 0.003125 scale, a 640-pixel width and a depth of
        // -1000, pixel x 0 maps to Z -1 and X -1.
        point.Z = depth / 1000d;
        point.X = -point.Z * (x - Width / 2) * horizontalScale;
        point.Y = point.Z * (y - Height / 2) * verticalScale;
        return point;
    }

    public Vector3d GetRay(int x, int y) {
        return new Vector3d((x - Width / 2) * horizontalScale, -(y - Height / 2) * verticalScale, -1);
    }

    public Vector3d[] GetPoints(Point2d[] pixels) {
        Vector3d[] points = new Vector3d[pixels.Length];
        for (int i = 0; i < pixels.Length; i++) {
            Point2d pixel = pixels[i];
            points[i] = GetPoint(pixel.X, pixel.Y);
        }
        return points;
    }

    public Vector3d GetPointByIndex(int index) {
        return GetPoint(index % Width, index / Width);
    }

    public Vector2d Project(Vector3d point) {
        if (System.Math.Abs(point.Z) > double.Epsilon) {
            // Inverts GetPoint, so the point with X -1 and Z -1 from that example returns to pixel
            // x 0. A Z within double.Epsilon of zero gives Vector2d.Zero.
            return new Vector2d(point.X / (horizontalScale * -point.Z) + Width / 2, point.Y / (verticalScale * point.Z) + Height / 2);
        }
        return Vector2d.Zero;
    }

    public void SnapshotDepths() {
        System.Array.Copy(Depths, Deviations, Depths.Length);
    }

    public bool IsUnreliable(int x, int y) {
        if (x < 0 || x >= Width || y < 0 || y >= Height) {
            return true;
        }
        return IsStable(x + y * Width);
    }

    public bool IsStable(int index) {
        short depth = Depths[index];
        short previous = Deviations[index];
        // A zero depth always counts as stable. Otherwise the change from the snapshot must be
        // under 250, so -1200 against -1000 passes.
        return depth == 0 || System.Math.Abs(depth - previous) < 250;
    }

    public void Save(System.IO.BinaryWriter writer) {
        // The -2 marker tells Load that the two fields of view follow the size.
        writer.Write(-2);

        writer.Write(Width);
        writer.Write(Height);
        writer.Write(HorizontalFov);
        writer.Write(VerticalFov);

        for (int i = 0; i < Depths.Length; i++) {
            writer.Write(Depths[i]);
        }

        for (int i = 0; i < Deviations.Length; i++) {
            writer.Write(Deviations[i]);
        }
    }

    public static DepthMap Load(System.IO.BinaryReader reader) {
        bool hasFov = false;
        int width = reader.ReadInt32();
        // Without the marker, the first value is the width and the fields of view fall back to 57
        // and 45.
        if (width == -2) {
            width = reader.ReadInt32();
            hasFov = true;
        }

        int height = reader.ReadInt32();
        double horizontalFov = 57d;
        double verticalFov = 45d;
        if (hasFov) {
            horizontalFov = reader.ReadDouble();
            verticalFov = reader.ReadDouble();
        }

        DepthMap map = new DepthMap(width, height, horizontalFov, verticalFov);

        for (int i = 0; i < map.Depths.Length; i++) {
            short depth = reader.ReadInt16();
            // Positive stored values are negated, so every loaded sample is zero or negative.
            if (depth > 0) {
                depth = (short) -depth;
            }

            map.Depths[i] = depth;
        }

        for (int i = 0; i < map.Deviations.Length; i++) {
            short deviation = reader.ReadInt16();
            if (deviation > 0) {
                deviation = (short) -deviation;
            }

            map.Deviations[i] = deviation;
        }
        return map;
    }

    public DepthMap Downsample() {
        DepthMap result = CreateHalfSize(this);
        AverageInto(result);
        return result;
    }

    /// <summary>
    /// Assumes the target is at most half this map's size. Each target pixel averages the nonzero
    /// samples of its 2x2 source block, and an odd last source row or column is never read.
    /// </summary>
    public void AverageInto(DepthMap target) {
        int index = 0;
        for (int y = 0; y < target.Height; y++) {
            for (int x = 0; x < target.Width; x++) {
                int depthSum = 0;
                int depthCount = 0;
                int deviationSum = 0;
                int deviationCount = 0;
                for (int dy = 0; dy < 2; dy++) {
                    for (int dx = 0; dx < 2; dx++) {
                        int sourceIndex = x * 2 + dx + (y * 2 + dy) * Width;
                        short depth = Depths[sourceIndex];
                        if (depth != 0) {
                            depthSum += depth;
                            depthCount++;
                        }
                        short deviation = Deviations[sourceIndex];
                        if (deviation != 0) {
                            deviationSum += deviation;
                            deviationCount++;
                        }
                    }
                }
                // Integer division truncates toward zero: -1000, 0, -1002 and -1004 average to
                // -3006 / 3 = -1002. A block with no nonzero samples leaves the target value
                // untouched.
                if (depthCount > 0) {
                    target.Depths[index] = (short) (depthSum / depthCount);
                }
                if (deviationCount > 0) {
                    target.Deviations[index] = (short) (deviationSum / deviationCount);
                }

                index++;
            }
        }
    }
}
