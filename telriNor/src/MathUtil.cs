/*
 * Computes 3D marker positions for a motion-capture project by casting a ray from each camera
 * through its 2D marker, triangulating pairs of rays and checking the result by projecting it back
 * into the cameras. CameraCalibrator fixes its camera pairs once in the constructor. The Calibrate
 * and Triangulate methods write CalibrationFrame.Position, the Validate methods and
 * ComputeInlierRatio set IsActive from reprojection error, ProcessAllFrames sets per-frame Mask
 * arrays, and ComputeStats summarises error per camera with a log-scale histogram. Marker reads go
 * through GetSyncedMarker, which shifts them by the camera's sync delay. NumericHelpers holds
 * separate random-number and complex-number helpers.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using telriNor.MotionCapture;
using telriNor.Optics;

public sealed class NumericHelpers
{
    /// <summary>
    /// One generator shared by every caller.
    /// </summary>
    private static Random Random = new Random();

    #region Public Methods

    public static double NextUnit()
    {
        return Random.NextDouble();
    }

    public static int NextRandomInt(int max)
    {
        // Returns 0 to max-1; a negative max throws ArgumentOutOfRangeException.
        return Random.Next(max);
    }

    #endregion

    public static double Square(double x) { return x * x; }

    /// <summary>
    /// Computes the magnitude of a complex number while avoiding
    /// overflow and underflow of the intermediate values.
    /// </summary>
    public static double Magnitude(ComplexNumber c)
    {
        double u = Math.Abs(c.Real);
        double v = Math.Abs(c.Imaginary);
        // Dividing the smaller component by the larger keeps the squared ratio at most 1, so
        // neither input is squared directly. For 3+4i: retval 4, ratio 0.75, 4*sqrt(1.5625) = 5.
        double retval = (u > v ? u : v);
        double minval = (u < v ? u : v);
        // Also handles 0+0i, avoiding 0/0.
        if (minval == 0.0)
        {
            return retval;
        }

        double c01 = minval / retval;

        return retval * Math.Sqrt(1.0 + c01 * c01);
    }

    public static ComplexNumber Conjugate(ComplexNumber c)
    {
        return new ComplexNumber(c.Real, -c.Imaginary);
    }

    public static ComplexNumber SquareComplex(ComplexNumber c)
    {
        // (a+bi)^2 = a^2-b^2 + 2abi; for example 1+2i gives -3+4i.
        return new ComplexNumber(c.Real * c.Real - c.Imaginary * c.Imaginary, 2.0 * c.Real * c.Imaginary);
    }
}

public sealed class CameraCalibrator
{
    int[] CameraIndices;
    Project Project;
    /// <summary>
    /// Holds positions into CameraIndices, not camera numbers: three indices give the pairs (0,1),
    /// (0,2) and (1,2), n(n-1)/2 in all.
    /// </summary>
    public List<KeyValuePair<int, int>> cameraPairs = new List<KeyValuePair<int, int>>();

    public CameraCalibrator(Project project, int[] cameraIndices)
    {
        if (cameraIndices == null)
        {
            // Null means every camera in the project, numbered 0 to Count-1.
            cameraIndices = new int[project.Cameras.Count];

            for (int c = 0; c < cameraIndices.Length; ++c)
            {
                cameraIndices[c] = c;
            }
        }

        CameraIndices = cameraIndices;
        Project = project;

        // With fewer than two indices the pair list stays empty.
        for (int c = 0; c < cameraIndices.Length - 1; ++c)
        {
            for (int d = c + 1; d < cameraIndices.Length; d++)
            {
                cameraPairs.Add(new KeyValuePair<int, int>(c, d));
            }
        }
    }

    public void CalibrateAllFrames()
    {
        // Loops over Project.Frames but indexes CalibrationFrames, so that array needs at least as
        // many entries.
        for (int f = 0; f < Project.Frames.Length; ++f)
        {
            CalibrateFrame(f);
        }
    }

    public void CalibrateFrame(int frameIndex)
    {
        // Frames without 2D points keep their current Position.
        if (Project.CalibrationFrames[frameIndex].Points != null)
        {
            Microsoft.Xna.Framework.Vector3 total = Vector3.Zero;
            Microsoft.Xna.Framework.Vector3 strongTotal = Vector3.Zero;
            float strongCount = 0;

            for (int p = 0; p < this.cameraPairs.Count; ++p)
            {
                int c = this.CameraIndices[this.cameraPairs[p].Key];
                int d = this.CameraIndices[this.cameraPairs[p].Value];
                Microsoft.Xna.Framework.Vector3 pos = Triangulate(frameIndex, Project, c, d);
                total += pos;

                // A pair is strong only when neither of its cameras is flagged for this frame;
                // pairs with a flagged camera still feed the fallback mean.
                if (!Project.CalibrationFrames[frameIndex].IsFlagSet(c) && !Project.CalibrationFrames[frameIndex].IsFlagSet(d))
                {
                    strongTotal += pos;
                    strongCount++;
                }
            }

            // Strong pairs take precedence whenever any exist: with pairs at x=1 (strong), x=3
            // (strong) and x=8 (flagged), Position.x becomes 2 rather than 4.
            Project.CalibrationFrames[frameIndex].Position = strongCount > 0 ? strongTotal / strongCount : total / cameraPairs.Count;
        }

        // This runs even for frames without points: the first frame of the region of interest and
        // its last frame (EndFrame is exclusive) end up inactive.
        if (frameIndex == Project.RegionOfInterest.BeginFrame || frameIndex == Project.RegionOfInterest.EndFrame - 1)
        {
            Project.CalibrationFrames[frameIndex].IsActive = false;
        }
    }

    public void CalibrateFrameByPairs(int frameIndex)
    {
        // A plain mean over every pair, with neither the strong-pair preference nor the end-frame
        // deactivation of CalibrateFrame.
        if (Project.CalibrationFrames[frameIndex].Points != null)
        {
            Microsoft.Xna.Framework.Vector3 total = Vector3.Zero;

            for (int c = 0; c < this.cameraPairs.Count; ++c)
            {
                int a = this.CameraIndices[this.cameraPairs[c].Key];
                int b = this.CameraIndices[this.cameraPairs[c].Value];
                Microsoft.Xna.Framework.Vector3 pos = Triangulate(frameIndex, Project, a, b);
                total += pos;
            }

            Project.CalibrationFrames[frameIndex].Position = total / cameraPairs.Count;
        }
    }

    /// <summary>
    /// a and b are camera numbers used directly, not positions into CameraIndices; every
    /// calibration frame is covered, regardless of the region of interest.
    /// </summary>
    public void TriangulateAllFrames(int a, int b)
    {
        for (int f = 0; f < Project.CalibrationFrames.Length; ++f)
        {
            if (Project.CalibrationFrames[f].Points != null)
            {
                Project.CalibrationFrames[f].Position = Triangulate(f, Project, a, b);
            }
        }
    }

    public static void AllocateCameraResults(Project project)
    {
        // Replaces any earlier array with a Clone of each camera, in project order.
        project.CalibrationHeader.CameraCalibrationResult = new Camera[project.Cameras.Count];
        for (int c = 0; c < project.Cameras.Count; ++c)
        {
            project.CalibrationHeader.CameraCalibrationResult[c] = project.Cameras[c].Clone();
        }
    }

    /// <summary>
    /// positionError is a fraction of camera a's image width, so 0.01 at 1920 pixels allows 19.2
    /// pixels. Every frame with points is first set active and then possibly deactivated, which
    /// overwrites earlier IsActive values even outside the region of interest. Only frames inside
    /// it count toward the ratio, and with none the result is 0/0, NaN.
    /// </summary>
    public static double ComputeInlierRatio(Project project, int a, int b, float positionError)
    {
        // Compute maximum reprojection error.
        float maxError = positionError * project.Cameras[a].ResolutionWidth;

        // Determine reliable calibration markers between 
        // two given cameras.
        double validFrameCount = 0;
        double reliableFrameCount = 0;
        for (int f = 0; f < project.CalibrationFrames.Length; ++f)
        {
            if (project.CalibrationFrames[f].Points != null)
            {
                project.CalibrationFrames[f].IsActive = true;
                ValidateFrameTriangulation(maxError, f, project, a, b);

                if (f >= project.RegionOfInterest.BeginFrame && f < project.RegionOfInterest.EndFrame)
                {
                    validFrameCount++;
                    if (project.CalibrationFrames[f].IsActive)
                    {
                        reliableFrameCount++;
                    }
                }
            }
        }

        return (reliableFrameCount / validFrameCount);
    }

    public void ValidateFramesByThreshold(float threshold)
    {
        for (int f = 0; f < Project.CalibrationFrames.Length; ++f)
        {
            if (Project.CalibrationFrames[f].Points != null)
            {
                Project.CalibrationFrames[f].IsActive = true;

                // Each camera's limit is scaled by its own width; one failing camera deactivates
                // the frame, and later cameras cannot reactivate it.
                for (int c = 0; c < CameraIndices.Length; ++c)
                {
                    float resW = Project.Cameras[CameraIndices[c]].ResolutionWidth;
                    float maxReprojectionError = threshold * resW;
                    if (!IsGood(maxReprojectionError, f, Project, CameraIndices[c]))
                    {
                        Project.CalibrationFrames[f].IsActive = false;
                    }
                }
            }
            else
            {
                Project.CalibrationFrames[f].IsActive = false;
            }
        }
    }

    public int CountValidFrames()
    {
        int count = 0;
        // Counts over [BeginFrame, EndFrame).
        for (int f = Project.RegionOfInterest.BeginFrame; f < Project.RegionOfInterest.EndFrame; ++f)
        {
            if (Project.CalibrationFrames[f].IsActive)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Cross-checks the pair: the closest point on b's ray is projected into camera a, and the
    /// closest point on a's ray into camera b. This method only ever clears IsActive, so callers
    /// set it true first.
    /// </summary>
    public static void ValidateFrameTriangulation(float maxReprojectionError, int f, Project project, int a, int b)
    {
        Vector3 p1, p2;
        TriangulateClosestPoints(f, project, a, b, out p1, out p2);
        bool a2b = IsGood(maxReprojectionError, f, project, a, p2);

        if (!a2b)
        {
            project.CalibrationFrames[f].IsActive = false;
        }

        bool b2a = IsGood(maxReprojectionError, f, project, b, p1);

        if (!b2a)
        {
            project.CalibrationFrames[f].IsActive = false;
        }
    }

    private static bool IsGood(float maxReprojectionError, int f, Project project, int a)
    {
        return IsGood(maxReprojectionError, f, project, a, project.CalibrationFrames[f].Position);
    }

    private static bool IsGood(float maxReprojectionError, int f, Project project, int a, Microsoft.Xna.Framework.Vector3 p1)
    {
        Vector3 projected = project.Cameras[a].Project(p1);

        // Depth outside 0..1 rejects the point before any screen distance is measured.
        if (projected.Z < 0)
        {
            return false;
        }
        else if (projected.Z > 1)
        {
            return false;
        }

        Microsoft.Xna.Framework.Vector2 projectedPoint = new Microsoft.Xna.Framework.Vector2(projected.X, projected.Y);
        // Distance from the projected point to the sync-adjusted marker, compared against the
        // limit.
        Microsoft.Xna.Framework.Vector2 offset = projectedPoint - GetSyncedMarker(f, project, a);
        float error = offset.Length();

        if (error > maxReprojectionError)
        {
            return false;
        }

        return true;
    }

    // Get 2D marker location.
    public static Microsoft.Xna.Framework.Vector2 GetSyncedMarker(int frameIndex, Project project, int cameraIndex)
    {
        Microsoft.Xna.Framework.Vector2 val = project.CalibrationFrames[frameIndex].Points[cameraIndex];

        telriNor.Optics.Camera camera = project.Cameras[cameraIndex];

        // SyncDelay is applied as a fraction of a frame; magnitudes up to 0.001 are ignored.
        if (Math.Abs(camera.SyncDelay) > 0.001f)
        {
            if (camera.SyncDelay > 0)
            {
                Microsoft.Xna.Framework.Vector2 val2 = val;
                if (frameIndex < project.Frames.Length - 1)
                {
                    if (project.CalibrationFrames[frameIndex + 1].Points != null)
                    {
                        val2 = project.CalibrationFrames[frameIndex + 1].Points[cameraIndex];
                    }
                }

                // A positive delay moves toward the next frame: delay 0.25 with current (100,0)
                // and next (104,0) gives (101,0). On the last frame, or when the next frame has no
                // points, val2 equals val and the marker is unchanged.
                val = Vector2.Lerp(val, val2, camera.SyncDelay);
            }
            else if (camera.SyncDelay < 0)
            {
                Microsoft.Xna.Framework.Vector2 val1 = val;
                if (frameIndex > 0 && project.CalibrationFrames[frameIndex - 1].Points != null)
                {
                    val1 = project.CalibrationFrames[frameIndex - 1].Points[cameraIndex];
                }

                // A negative delay interpolates from the previous frame by 1+delay: delay -0.25
                // with previous (96,0) and current (100,0) gives (99,0), a quarter frame back.
                val = Vector2.Lerp(val1, val, 1.0f + camera.SyncDelay);
            }
        }

        return val;
    }

    // Given two cameras selected, find out the closest point between the two 
    // 3D rays so that we can use that point as the actual location of the marker.
    public static Microsoft.Xna.Framework.Vector3 Triangulate(int frameIndex, Project project, int a, int b)
    {
        // Cast the first ray.
        Microsoft.Xna.Framework.Vector2 sa = GetSyncedMarker(frameIndex, project, a);
        Microsoft.Xna.Framework.Vector3 da = UnprojectPoint(sa, project.Cameras[a]);
        // The unprojected point is stored as the Ray's Direction; ClosestPointsBetweenRays
        // subtracts Position from it to get the actual direction.
        Ray r1 = new Ray(project.Cameras[a].Position, da);

        // Cast the second ray.
        Microsoft.Xna.Framework.Vector2 sb = GetSyncedMarker(frameIndex, project, b);
        Microsoft.Xna.Framework.Vector3 db = UnprojectPoint(sb, project.Cameras[b]);
        Ray r2 = new Ray(project.Cameras[b].Position, db);

        Vector3 res;
        // The gap length returned by TriangulateMidpoint is not used here.
        TriangulateMidpoint(r1, r2, out res);

        return res;
    }

    // Given two cameras selected, find out the closest points on the two 
    // 3D rays cast through the marker locations.
    public static void TriangulateClosestPoints(int frameIndex, Project project, int a, int b, out Microsoft.Xna.Framework.Vector3 p1, out Microsoft.Xna.Framework.Vector3 p2)
    {
        // Cast the first ray.
        Microsoft.Xna.Framework.Vector2 sa = GetSyncedMarker(frameIndex, project, a);
        Microsoft.Xna.Framework.Vector3 da = UnprojectPoint(sa, project.Cameras[a]);
        Ray r1 = new Ray(project.Cameras[a].Position, da);

        // Cast the second ray.
        Microsoft.Xna.Framework.Vector2 sb = GetSyncedMarker(frameIndex, project, b);
        Microsoft.Xna.Framework.Vector3 db = UnprojectPoint(sb, project.Cameras[b]);
        Ray r2 = new Ray(project.Cameras[b].Position, db);

        ClosestPointsBetweenRays(r1, r2, out p1, out p2);
    }

    public static Vector3 UnprojectPoint(Microsoft.Xna.Framework.Vector2 screenCoord, Camera camera)
    {
        // Returns a world-space point at depth 0.5 on the line through the screen coordinate, not
        // a direction vector.
        return camera.Unproject(new Microsoft.Xna.Framework.Vector3(screenCoord, 0.5f));
    }

    public static float TriangulateMidpoint(Ray ray1, Ray ray2, out Microsoft.Xna.Framework.Vector3 pos)
    {
        Microsoft.Xna.Framework.Vector3 position;
        Microsoft.Xna.Framework.Vector3 position2;
        ClosestPointsBetweenRays(ray1, ray2, out position, out position2);

        // Closest points (0,0,0) and (0,0,2) give pos (0,0,1) and a returned gap of 2.
        pos = (position + position2) / 2;

        return (position - position2).Length();
    }

    public static void ClosestPointsBetweenRays(Ray ray1, Ray ray2, out Microsoft.Xna.Framework.Vector3 position, out Microsoft.Xna.Framework.Vector3 position2)
    {
        // Each ray holds a second point in Direction, so these differences are direction vectors,
        // not necessarily of unit length.
        Microsoft.Xna.Framework.Vector3 d1 = (ray1.Direction - ray1.Position);
        Microsoft.Xna.Framework.Vector3 d2 = (ray2.Direction - ray2.Position);
        Microsoft.Xna.Framework.Vector3 m = (ray1.Position - ray2.Position);

        float a = Microsoft.Xna.Framework.Vector3.Dot(d1, d1);
        float b = Microsoft.Xna.Framework.Vector3.Dot(d1, d2);
        float c = Microsoft.Xna.Framework.Vector3.Dot(d2, d2);
        float d = Microsoft.Xna.Framework.Vector3.Dot(d1, m);
        float e = Microsoft.Xna.Framework.Vector3.Dot(d2, m);

        // ac - b^2 equals |d1|^2|d2|^2 - (d1·d2)^2, which is zero for parallel rays. The
        // parameters are not clamped, so either point may lie behind its ray's origin.
        float denom = a * c - b * b;
        float t;
        float s;
        if (denom < 2.2e-44f)
        {
            // Near-parallel case: t is fixed at 0, and s is taken from whichever of b and c is
            // larger, so the division is by the larger value.
            t = 0;
            s = (b > c ? d / b : e / c);
        }
        else
        {
            // Solves the two equations that make the connecting segment perpendicular to both
            // directions.
            t = (b * e - c * d) / denom;
            s = (a * e - b * d) / denom;
        }
        position = ray1.Position + t * d1;
        position2 = ray2.Position + s * d2;
    }

    public static double GetFrameError(int frameIndex, Project project, int a)
    {
        // A flagged camera contributes zero error for this frame.
        if (project.CalibrationFrames[frameIndex].IsFlagSet(a))
        {
            return 0;
        }

        Microsoft.Xna.Framework.Vector3 pos = project.CalibrationFrames[frameIndex].Position;
        
        telriNor.Optics.Camera cam = project.Cameras[a];
        Microsoft.Xna.Framework.Vector2 source = GetSyncedMarker(frameIndex, project, a);
        return GetReprojectionError(pos, cam, source);
    }

    private static double GetReprojectionError(Microsoft.Xna.Framework.Vector3 pos, telriNor.Optics.Camera cam, Microsoft.Xna.Framework.Vector2 source)
    {
        Vector3 pp = cam.Project(pos);
        Microsoft.Xna.Framework.Vector2 target = new Microsoft.Xna.Framework.Vector2(pp.X, pp.Y);
        
        Microsoft.Xna.Framework.Vector2 sp = target - source;
        double error = sp.Length();

        if (pp.Z < 0)
        {
            // Negative depth adds 1000 per unit, so Z = -0.01 adds 10 to the screen error.
            error += Math.Abs(pp.Z) * 1000;
        }

        return error;
    }

    public static void ResetFrameStats(Project project)
    {
        // The loop also stops at the array length, so an EndFrame beyond the data does not index
        // past it.
        for (int f = project.RegionOfInterest.BeginFrame; f < project.RegionOfInterest.EndFrame && f < project.CalibrationFrames.Length; ++f)
        {
            project.CalibrationFrames[f].Mask = null;
            // Masks are cleared, and a frame becomes active again exactly when it has 2D points.
            project.CalibrationFrames[f].IsActive = project.CalibrationFrames[f].Points != null;
        }

        for (int c = 0; c < project.Cameras.Count; ++c)
        {
            project.Cameras[c].Stats.AverageReprojectionError = 0;
            project.Cameras[c].Stats.MedianReprojectionError = 0;
            project.Cameras[c].Stats.BadMarkerPercent = 0;
        }
    }

    public ReprojectionStats ComputeStats(int cameraIndex, bool goodOnly)
    {
        ReprojectionStats reprojError = new ReprojectionStats();

        for (int f = Project.RegionOfInterest.BeginFrame; f < Project.RegionOfInterest.EndFrame; ++f)
        {
            CalibrationFrame frame = Project.CalibrationFrames[f];

            if (frame.Points != null)
            {
                // With goodOnly, only active frames where this camera is not flagged count;
                // otherwise every frame with points counts.
                if (!goodOnly || (frame.IsActive && !frame.IsFlagSet(cameraIndex)))
                {
                    // This is the squared pixel error, not an RMS value.
                    double squaredError = GetSquaredError(f, cameraIndex);
                    double error = Math.Sqrt(squaredError);

                    reprojError.MinError = Math.Min(reprojError.MinError, error);
                    reprojError.MaxError = Math.Max(reprojError.MaxError, error);

                    reprojError.MeanError += error;
                    reprojError.MeanSquaredError += squaredError;
                    reprojError.FrameCount++;
                }
            }
        }

        // When nothing was counted, MinError stays double.MaxValue, MaxError stays double.MinValue
        // and MedianError stays NaN.
        if (reprojError.FrameCount == 0)
        {
            return reprojError;
        }

        // Get average.
        reprojError.MeanError /= reprojError.FrameCount;
        reprojError.MeanSquaredError /= reprojError.FrameCount;

        // Build the error histogram.
        for (int f = Project.RegionOfInterest.BeginFrame; f < Project.RegionOfInterest.EndFrame; ++f)
        {
            // A second pass is needed because GetBucket depends on the MinError and MaxError found
            // in the first pass.
            CalibrationFrame frame2 = Project.CalibrationFrames[f];
            if (frame2.Points != null)
            {
                if (!goodOnly || (frame2.IsActive && !frame2.IsFlagSet(cameraIndex)))
                {
                    double sse = GetSquaredError(f, cameraIndex);
                    double error = Math.Sqrt(sse);

                    reprojError.ErrorHistogram[reprojError.GetBucket(error)]++;
                }
            }
        }

        int count = 0;
        for (int a = 0; a < reprojError.ErrorHistogram.Length; a++)
        {
            count += reprojError.ErrorHistogram[a];

            // The median is approximated by the first bucket whose running count reaches
            // FrameCount/2 under integer division, so 5 frames need 2. The result is that bucket's
            // lower edge, not a measured error.
            if (count >= reprojError.FrameCount / 2)
            {
                reprojError.MedianError = reprojError.BucketToError(a);
                break;
            }
        }

        return reprojError;
    }

    public double GetSquaredError(int frameIndex, int cameraIndex)
    {
        Microsoft.Xna.Framework.Vector3 pos = Project.Cameras[cameraIndex].Project(Project.CalibrationFrames[frameIndex].Position);

        if (pos.Z < 0)
        {
            // Behind the camera, the squared penalty (|Z|*1000)^2 replaces the screen distance,
            // whereas GetReprojectionError adds the unsquared penalty to it.
            float error = Math.Abs(pos.Z) * 1000;
            return error * error;
        }

        Microsoft.Xna.Framework.Vector2 source = new Microsoft.Xna.Framework.Vector2(pos.X, pos.Y);

        Microsoft.Xna.Framework.Vector2 marker2d = CameraCalibrator.GetSyncedMarker(frameIndex, Project, cameraIndex);
        Microsoft.Xna.Framework.Vector2 sp = source - marker2d;
        return sp.LengthSquared();
    }

    /// <summary>
    /// For frame f, picks the camera pair whose triangulated point the most cameras agree with, and
    /// stores in Mask which cameras disagree with it. The error limit uses camera 0's width for
    /// every camera, and every project camera is tested, not only those in CameraIndices.
    /// </summary>
    private Nullable<Vector3> FilterErrorSpace(int f, float filterThreshold, Nullable<Vector3> prev)
    {
        float resW = Project.Cameras[0].ResolutionWidth;
        float maxReprojectionError = filterThreshold * resW;
        int cameraCount = Project.Cameras.Count;
        int pairCount = this.cameraPairs.Count;
        
        bool[,] marker_bad = new bool[pairCount, cameraCount];
        double[] pair_sum_dot = new double[pairCount];
        double[] pair_bad_count = new double[pairCount];
        double[] pair_dist = new double[pairCount];
        Microsoft.Xna.Framework.Vector3[] pair_pos = new Vector3[pairCount];
        
        for (int p = 0; p < this.cameraPairs.Count; ++p)
        {
            int c = this.CameraIndices[this.cameraPairs[p].Key];
            int d = this.CameraIndices[this.cameraPairs[p].Value];
            
            Microsoft.Xna.Framework.Vector2 sa = GetSyncedMarker(f, Project, c);
            Microsoft.Xna.Framework.Vector3 da = UnprojectPoint(sa, Project.Cameras[c]);
            Ray r1 = new Ray(Project.Cameras[c].Position, da);

            // Cast the second ray.
            Microsoft.Xna.Framework.Vector2 sb = GetSyncedMarker(f, Project, d);
            Microsoft.Xna.Framework.Vector3 db = UnprojectPoint(sb, Project.Cameras[d]);
            Ray r2 = new Ray(Project.Cameras[d].Position, db);

            Vector3 res;
            pair_dist[p] = TriangulateMidpoint(r1, r2, out res);
            pair_pos[p] = res;

            if (prev.HasValue)
            {
                // When a previous position exists, pair_dist becomes the jump from it, so the
                // tie-break favours continuity over the gap between rays.
                pair_dist[p] = (prev.Value - res).Length();
            }

            // da and db are points; subtracting the camera positions and normalizing gives unit
            // ray directions whose dot product is the cosine of the angle between them.
            da -= Project.Cameras[c].Position;
            db -= Project.Cameras[d].Position;
            da.Normalize();
            db.Normalize();

            pair_sum_dot[p] = Microsoft.Xna.Framework.Vector3.Dot(da, db);

            for (int j = 0; j < cameraCount; j++)
            {
                if (!IsGood(maxReprojectionError, f, Project, j, res))
                {
                    pair_bad_count[p]++;
                    marker_bad[p, j] = true;
                }
                else
                {
                    marker_bad[p, j] = false;
                }
            }
        }
        
        int idx = -1;
        for (int p=0; p<pairCount; ++p)
        {
            // check threshold.
            if (Math.Abs(pair_sum_dot[p]) < 0.995)
            {
                if (idx == -1)
                {
                    idx = p;
                }
                else if (pair_bad_count[idx] > pair_bad_count[p])
                {
                    idx = p;
                }
                else if (pair_bad_count[idx] == pair_bad_count[p])
                {
                    if (pair_dist[idx] > pair_dist[p])
                    {
                        idx = p;
                    }
                }
            }
        }

        bool[] res2 = new bool[cameraCount];
        for (int j = 0; j < cameraCount; j++)
        {
            // When no pair is eligible, every camera is marked bad.
            res2[j] = idx >= 0 ? marker_bad[idx, j] : true;
        }

        Project.CalibrationFrames[f].Mask = res2;
        
        if (idx >= 0)
        {
            return pair_pos[idx];
        }
        // A null return breaks the chain, so the next frame falls back to ray gaps.
        return null;
    }

    public void ProcessAllFrames(float filterThreshold)
    {
        Nullable<Vector3> prev = null;
        for (int f = Project.RegionOfInterest.BeginFrame; f < Project.RegionOfInterest.EndFrame; ++f)
        {
            if (Project.CalibrationFrames[f].Points != null)
            {
                // Only Mask is stored per frame; the chosen position is carried forward only as
                // prev.
                prev = FilterErrorSpace(f, filterThreshold, prev);
            }
            else
            {
                Project.CalibrationFrames[f].Mask = null;
                // A frame without points resets the chain.
                prev = null;
            }
        }
    }

    public sealed class ReprojectionStats
    {
        public int FrameCount = 0;
        public double MeanError = 0;
        public double MeanSquaredError = 0;

        /// <summary>
        /// These start at opposite extremes so that the first error sets both.
        /// </summary>
        public double MinError = double.MaxValue;
        public double MaxError = double.MinValue;
        public double MedianError = double.NaN;

        /// <summary>
        /// 31 buckets on a log scale of base 1.41421: bucket 30 is MaxError, and each step down
        /// multiplies the offset above MinError by about 0.707, so two steps halve it.
        /// </summary>
        public readonly int[] ErrorHistogram = new int[31];

        public double BucketToError(int a)
        {
            double ratio = Math.Pow(1.41421, a - 30);
            return MinError + (MaxError - MinError) * ratio;
        }

        public int GetBucket(double error)
        {
            // A range of at most 1.41421^-30, about 3.05e-5, puts every error in bucket 0.
            if (MaxError - MinError <= Math.Pow(1.41421, -30))
            {
                return 0;
            }
            else if (error <= MinError)
            {
                return 0;
            }
            else if (error >= MaxError)
            {
                return 30;
            }
            else
            {
                double factor = (error - MinError) / (MaxError - MinError);
                // An error at factor 0.6 gives a log of about -1.47 and bucket 28, whose lower
                // edge from BucketToError is about MinError + 0.5*(MaxError-MinError).
                int bucket = (int)Math.Max(0, (Math.Log(factor, 1.41421) + 30));
                return Math.Min(30, Math.Max(0, bucket));
            }
        }
    }
}
