/*
 * Finds flat, thin rectangular boards in a depth image by grouping pixels with similar surface
 * normals and fitting oriented rectangles to those groups. A 640- or 320-pixel-wide input is
 * reduced to half and quarter resolution, and each resolution has its own RegionFinder. Detect
 * searches at half resolution and falls back to quarter resolution only when nothing is found. It
 * then refines the same regions at each finer level, which works because regions are held in 3D
 * coordinates.
 */
using calnoTro;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Object search algorithm based on "board" hypothesis, i.e. assumption that search object is flat thick 
/// rectangle visible in the depth image.
/// </summary>
internal sealed class PlanarRegionDetector
{
    /// <summary>
    /// Region finder working on the full resolution image (if any).
    /// </summary>
    private readonly RegionFinder _fullFinder;

    /// <summary>
    /// Region finder working on the half resolution image.
    /// </summary>
    private readonly RegionFinder _halfFinder;

    /// <summary>
    /// Region finder working on the quarter resolution image.
    /// </summary>
    private readonly RegionFinder _quarterFinder;

    /// <summary>
    /// Full resolution depth image (if any).
    /// </summary>
    private readonly DepthMap _fullImage;

    /// <summary>
    /// Half resolution depth image.
    /// </summary>
    private readonly DepthMap _halfImage;

    /// <summary>
    /// Quarter resolution depth image.
    /// </summary>
    private readonly DepthMap _quarterImage;

    /// <summary>
    /// Array of searching results to be returned.
    /// </summary>
    private PlanarRegion[] _regions;

    /// <summary>
    /// Initializes new instance of the <see cref="PlanarRegionDetector"/> class. 
    /// </summary>
    /// <param name="image">Depth image to take samples from.</param>
    public PlanarRegionDetector(DepthMap image)
    {
        if (image == null)
            throw new ArgumentNullException(nameof(image));

        // Only the width is checked: a 640-wide image is kept as the full map and halved, a
        // 320-wide image becomes the half map directly, and any other width throws.
        if (image.Width == 640)
        {
            _fullImage = image;
            _halfImage = DepthMap.CreateHalfSize(image);
        }
        else if (image.Width == 320)
        {
            _fullImage = null;
            _halfImage = image;
        }
        else
        {
            throw new ArgumentOutOfRangeException(StringLookup.LoadString(-1634236225));
        }

        // The quarter map is always derived from the half map, so a 640-wide input gives maps 640,
        // 320 and 160 pixels wide.
        _quarterImage = DepthMap.CreateHalfSize(_halfImage);
        _fullFinder = _fullImage != null ? new RegionFinder(_fullImage) : null;
        _halfFinder = new RegionFinder(_halfImage);
        _quarterFinder = new RegionFinder(_quarterImage);
        _regions = new PlanarRegion[0];
    }

    /// <summary>
    /// Gets a result of last search iteration.
    /// </summary>
    public IEnumerable<PlanarRegion> GetRegions()
    {
        // The array itself is returned; Detect assigns a new array rather than changing this one,
        // so an earlier result keeps its contents.
        return _regions;
    }

    /// <summary>
    /// Searches for a rectangular board in the point cloud.
    /// </summary>
    public void Detect()
    {
        // The half map is refreshed from the full map on every run, while the quarter map is
        // refreshed only on the fallback path below, the only place it is read.
        if (_fullImage != null)
            _fullImage.AverageInto(_halfImage);

        _regions = _halfFinder.FindRegions();
        bool fitRectangle = true;

        // No good measurement - try with lower resolution
        if (_regions.Length == 0)
        {
            _halfImage.AverageInto(_quarterImage);
            _regions = _quarterFinder.FindRegions();
            _quarterFinder.Refine(_regions, true);
            fitRectangle = false;
        }

        // The flag only skips the first, wider fit in RefineRegion, and every refinement still
        // ends with a fit. For example, a 640-wide input found at half resolution is refined at
        // 320 with both fits, then at 640 with one.
        _halfFinder.Refine(_regions, fitRectangle);
        if (_fullFinder != null)
            _fullFinder.Refine(_regions, false);

        // Store the list of results
        var list = new List<PlanarRegion>();
        foreach (var region in _regions)
        {
            // The final check uses the finest available map and a stricter 85 percent coverage
            // than the 75 applied when regions are first found.
            var finder = _fullFinder ?? _halfFinder;
            if (finder.PassesChecks(region, 85.0))
                list.Add(region);
        }
        _regions = list.ToArray();
    }

    /// <summary>
    /// Runs the search asynchronously and invokes the callback when done.
    /// </summary>
    public void DetectInBackground(Action callback)
    {
        // Each call starts a separate task, and a null callback is skipped. If Detect throws, the
        // exception stays in the discarded Task and the callback does not run.
        Action run = () =>
        {
            Detect();
            if (callback != null)
                callback();
        };
        // Task.Run runs Detect on a thread-pool thread, and the callback is invoked on that
        // thread, not the caller's.
        System.Threading.Tasks.Task.Run(run);
    }

    /// <summary>
    /// Searches planar regions in a depth image of one resolution.
    /// </summary>
    private sealed class RegionFinder
    {
        private readonly DepthMap _image;
        private readonly NormalField _normals;
        private readonly ConnectedAreas2d _areas;
        private readonly SobelEdgeMap _edges;

        public RegionFinder(DepthMap image)
        {
            _image = image;
            _normals = new NormalField(image.Width, image.Height, 3);
            _areas = new ConnectedAreas2d(image.Width, image.Height);
            _edges = new SobelEdgeMap(image.Width, image.Height);
        }

        public PlanarRegion[] FindRegions()
        {
            _normals.ComputeNormals(_image, true);
            // Areas group pixels whose normals differ by less than 11 degrees; the second
            // predicate leaves out pixels with unreliable depth.
            _areas.CalculateFor(IsSimilarNormal, p => !_image.IsUnreliable(p.X, p.Y));

            var list = new List<PlanarRegion>();
            foreach (var area in _areas.Areas)
            {
                if (!IsLargeEnough(area.Size))
                    continue;

                // Get the points included in this area
                var areaPoints = _areas.GetAreaPoints(area).ToArray();

                // Covert points into 3D space and calculate the region
                var points3D = _image.GetPoints(areaPoints);
                var statistics = PointStatistics.ComputeStatistics(points3D, null, points3D.Length);
                var region = CreateRegion(statistics);
                if (PassesChecks(region, 75.0))
                    list.Add(region);
            }
            return list.ToArray();
        }

        private bool IsLargeEnough(int size)
        {
            // Minimum pixel counts grow with the width: 100 at 160, 200 at 320 and 400 at 640. Any
            // other width throws.
            switch (_image.Width)
            {
                case 160:
                    return size >= 100;
                case 320:
                    return size >= 200;
                case 640:
                    return size >= 400;
            }
            throw new ArgumentOutOfRangeException(StringLookup.LoadString(-1634236225));
        }

        private static PlanarRegion CreateRegion(PointStatistics.StatisticsResult statistics)
        {
            var region = new PlanarRegion
            {
                origin = statistics.Centroid,
                normal = statistics.Axis3.Normalize(),
                thickness = PointStatistics.StatisticsResult.ScaleBySqrtThree(statistics.Spread3)
            };

            // The axis closer to vertical becomes the V axis
            if (Math.Abs(statistics.Axis1.Y) >= Math.Abs(statistics.Axis2.Y))
            {
                region.axisU = statistics.Axis2.Normalize();
                region.halfSizeU = PointStatistics.StatisticsResult.ScaleBySqrtThree(statistics.Spread2);
                region.axisV = statistics.Axis1.Normalize();
                region.halfSizeV = PointStatistics.StatisticsResult.ScaleBySqrtThree(statistics.Spread1);
            }
            else
            {
                region.axisU = statistics.Axis1.Normalize();
                region.halfSizeU = PointStatistics.StatisticsResult.ScaleBySqrtThree(statistics.Spread1);
                region.axisV = statistics.Axis2.Normalize();
                region.halfSizeV = PointStatistics.StatisticsResult.ScaleBySqrtThree(statistics.Spread2);
            }
            return region;
        }

        public bool PassesChecks(PlanarRegion region, double minCoverage)
        {
            // A region passes only if it is thinner than 0.05, both half-sizes are at least 0.14,
            // and its normal has |Y| below 0.5 and |Z| above 0.25. Only then does the costlier
            // coverage test run, and a minCoverage of zero or less skips that test.
            double maxThickness = 0.1;
            double minSize = 0.28;
            if (region.thickness < maxThickness / 2.0)
            {
                if (region.halfSizeU >= minSize / 2.0 && region.halfSizeV >= minSize / 2.0 &&
                    Math.Abs(region.normal.Y) < 0.5 && Math.Abs(region.normal.Z) > 0.25)
                {
                    return minCoverage <= 0.0 || ComputeCoverage(region) >= minCoverage;
                }
            }
            return false;
        }

        /// <summary>
        /// Calculates the percentage of pixels inside the region which lie on its plane.
        /// </summary>
        private double ComputeCoverage(PlanarRegion region)
        {
            // Every pixel in the region's projected bounds casts its ray onto the plane. A hit
            // inside the rectangle adds to the total, and it also counts as matched when the
            // measured point lies within twice the thickness.
            PixelBounds bounds = GetPixelBounds(region, 1.0, 1.0);
            int matched = 0;
            int total = 0;
            for (int y = bounds.MinY; y < bounds.MaxY; y++)
            {
                for (int x = bounds.MinX; x < bounds.MaxX; x++)
                {
                    Vector3d ray = _image.GetRay(x, y);
                    // Using | as a dot product, the ray meets the plane at the factor
                    // (origin·normal)/(ray·normal). A denominator no larger than double.Epsilon
                    // means the ray runs along the plane, so that pixel is skipped.
                    double denominator = ray | region.normal;
                    if (Math.Abs(denominator) > double.Epsilon)
                    {
                        Vector3d intersection = ray * ((region.origin | region.normal) / denominator);
                        // The intersection lies on the plane, so only the in-plane extents decide
                        // this test.
                        if (region.Contains(intersection, 1.0, 1.0, 100.0))
                        {
                            total++;
                            if (region.Contains(_image.GetPoint(x, y), 1.0, 1.0, 2.0))
                                matched++;
                        }
                    }
                }
            }
            // For example, 300 matched out of 400 gives 75.0. When no pixel counts, 0.0/0 is NaN,
            // which fails every >= comparison in PassesChecks.
            return matched * 100.0 / total;
        }

        public void Refine(PlanarRegion[] regions, bool fitRectangle)
        {
            // The shared edge map is cleared once per batch; each region's fit then computes edges
            // in its own window.
            _edges.Reset();
            for (int i = 0; i < regions.Length; i++)
                regions[i] = RefineRegion(regions[i], fitRectangle);
        }

        private PlanarRegion RefineRegion(PlanarRegion region, bool fitRectangle)
        {
            // The optional first fit looks at 1.4 times the half-sizes. The plane is then
            // re-estimated from points within 1.1 times the half-sizes and twice the thickness,
            // and a final fit looks at 1.3 times.
            if (fitRectangle)
                region = FitRectangle(region, 1.4, 2);

            Vector3d[] points = EnumeratePoints(region, 1.1, 1.1, 2.0).ToArray();
            var statistics = PointStatistics.ComputeStatistics(points, null, points.Length);
            region = CreateRegion(statistics);
            return FitRectangle(region, 1.3, 1);
        }

        private PixelBounds GetPixelBounds(PlanarRegion region, double scaleU, double scaleV)
        {
            int minX = _image.Width;
            int maxX = 0;
            int minY = _image.Height;
            int maxY = 0;
            var corners = new Point2d[]
            {
                new Point2d(-1, -1),
                new Point2d(1, -1),
                new Point2d(-1, 1),
                new Point2d(1, 1)
            };
            foreach (Point2d corner in corners)
            {
                Vector3d point = region.origin + corner.X * scaleU * region.halfSizeU * region.axisU + corner.Y * scaleV * region.halfSizeV * region.axisV;
                Point2d pixel = _image.Project(point).Round();
                if (pixel.X < minX)
                    minX = pixel.X;
                if (pixel.X > maxX)
                    maxX = pixel.X;
                if (pixel.Y < minY)
                    minY = pixel.Y;
                if (pixel.Y > maxY)
                    maxY = pixel.Y;
            }

            // Bounds are padded and clamped to the image, with Max exclusive. For example, corners
            // projecting to x 10 through 50 give MinX 9 and MaxX 52, so the loops visit 9 to 51.
            return new PixelBounds
            {
                MinX = Math.Max(0, minX - 1),
                MinY = Math.Max(0, minY - 1),
                MaxX = Math.Min(_image.Width, maxX + 2),
                MaxY = Math.Min(_image.Height, maxY + 2)
            };
        }

        private PlanarRegion FitRectangle(PlanarRegion region, double scale, int mode)
        {
            // Contains multiplies the normal tolerance by the thickness, so 0.2 / thickness always
            // allows 0.2 from the plane. For example, thickness 0.04 gives a factor of 5, and 0.04
            // × 5 = 0.2.
            KeyValuePair<Vector3d, int>[] weightedPoints = EnumerateWeightedPoints(region, scale, scale, 0.2 / region.thickness).ToArray();
            var planarPoints = new Vector2d[weightedPoints.Length];
            var weights = new int[weightedPoints.Length];
            for (int i = 0; i < weightedPoints.Length; i++)
            {
                Vector3d offset = weightedPoints[i].Key - region.origin;
                planarPoints[i] = new Vector2d(offset | region.axisU, offset | region.axisV);
                weights[i] = weightedPoints[i].Value;
            }

            Vector2d center = _image.Project(region.origin);
            Vector2d edgeU = _image.Project(region.origin + region.axisU * region.halfSizeU);
            Vector2d edgeV = _image.Project(region.origin + region.axisV * region.halfSizeV);
            // The projected half-sizes, enlarged by a quarter, set the pixel width and height
            // given to Rectangulator; e.g. a half-size projecting 40 pixels from the centre gives
            // 50.
            int width = (int)((edgeU - center).Length * 1.25);
            int height = (int)((edgeV - center).Length * 1.25);
            Rectangulator.Rectangle2d rectangle = Rectangulator.ApplyFor2d(planarPoints, weights, width, height, 25, mode, region.halfSizeU * 0.9, region.halfSizeV * 0.9);

            // The fitted centre and axes are in plane coordinates, so they are mapped back to 3D
            // as combinations of axisU and axisV, while the normal and thickness carry over.
            return new PlanarRegion
            {
                origin = region.origin + region.axisU * rectangle.Center.X + region.axisV * rectangle.Center.Y,
                normal = region.normal,
                thickness = region.thickness,
                axisU = region.axisU * rectangle.HorizontalAxis.X + region.axisV * rectangle.HorizontalAxis.Y,
                halfSizeU = rectangle.HorizontalHalfSize,
                axisV = region.axisU * rectangle.VerticalAxis.X + region.axisV * rectangle.VerticalAxis.Y,
                halfSizeV = rectangle.VerticalHalfSize
            };
        }

        private IEnumerable<Vector3d> EnumeratePoints(PlanarRegion region, double scaleU, double scaleV, double tolerance)
        {
            PixelBounds bounds = GetPixelBounds(region, scaleU, scaleV);
            for (int y = bounds.MinY; y < bounds.MaxY; y++)
            {
                for (int x = bounds.MinX; x < bounds.MaxX; x++)
                {
                    Vector3d point = _image.GetPoint(x, y);
                    if (region.Contains(point, scaleU, scaleV, tolerance))
                        yield return point;
                }
            }
        }

        private IEnumerable<KeyValuePair<Vector3d, int>> EnumerateWeightedPoints(PlanarRegion region, double scaleU, double scaleV, double tolerance)
        {
            PixelBounds bounds = GetPixelBounds(region, scaleU, scaleV);
            // Because this is an iterator, edges for the bounds window are computed when
            // enumeration starts, not when the method is called.
            _edges.ComputeEdgesInRegion(_image, bounds.MinX, bounds.MinY, bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY);
            for (int y = bounds.MinY; y < bounds.MaxY; y++)
            {
                for (int x = bounds.MinX; x < bounds.MaxX; x++)
                {
                    Vector3d point = _image.GetPoint(x, y);
                    if (!region.Contains(point, scaleU, scaleV, tolerance))
                        continue;

                    // Edge magnitude is scaled to 0..1024 between the map's min and max; a map with
                    // one magnitude throughout has no edges, and every level is 0. Multiplying
                    // before dividing keeps integer precision.
                    int level = (_edges.GetMagnitude(x, y) - _edges.GetMinMagnitude()) * 1024 / Math.Max(1, _edges.GetMaxMagnitude() - _edges.GetMinMagnitude());
                    // Levels under 16 count as no edge. The rest become a rounded base-2
                    // logarithm, so weights run from 4 at level 16 to 10 at level 1024.
                    if (level < 16)
                        continue;

                    level = (int)Math.Round(Math.Log(level) / Math.Log(2.0));
                    yield return new KeyValuePair<Vector3d, int>(point, level);
                }
            }
        }

        /// <summary>
        /// Checks whether normals at two points are similar.
        /// </summary>
        private bool IsSimilarNormal(Point2d a, Point2d b)
        {
            return _normals.GetNormalAt(a.X, a.Y).AngleInDegrees(_normals.GetNormalAt(b.X, b.Y)) < 11.0;
        }

        internal struct PixelBounds
        {
            /// <summary>
            /// Min values are inclusive and Max values exclusive, matching the &lt; bounds of every
            /// scanning loop.
            /// </summary>
            public int MinX;
            public int MaxX;
            public int MinY;
            public int MaxY;
        }
    }

    /// <summary>
    /// Found thick rectangular region.
    /// </summary>
    public struct PlanarRegion
    {
        /// <summary>
        /// The origin is the rectangle's centre; axisU and axisV span its plane with half-extents
        /// halfSizeU and halfSizeV, and thickness bounds the extent along normal.
        /// </summary>
        public Vector3d origin;
        public Vector3d axisU;
        public double halfSizeU;
        public Vector3d axisV;
        public double halfSizeV;
        public Vector3d normal;
        public double thickness;

        public bool Contains(Vector3d point, double scaleU, double scaleV, double scaleNormal)
        {
            // A point is inside when its offset from the origin, projected on each axis with |,
            // stays within that half-size times its scale, and within thickness times scaleNormal
            // along the normal. For example, halfSizeU 0.2 and scaleU 1.1 give a U limit of 0.22.
            Vector3d offset = point - origin;
            if (Math.Abs(axisU | offset) <= halfSizeU * scaleU)
            {
                if (Math.Abs(axisV | offset) <= halfSizeV * scaleV)
                    return Math.Abs(normal | offset) <= thickness * scaleNormal;
            }
            return false;
        }
    }
}
