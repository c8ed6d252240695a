/*
 * Fits a plane to the positions of locked calibration frames, then writes the resulting ground
 * rotation, height offset, scale and horizontal translation into the project's calibration header.
 * RunCalibration may first reapply a stored camera calibration, then collects the points. With
 * three or more points, DoPlaneFitting queues one dispatcher job per point, followed by
 * ImplementGroundPlane and the completion callback. All of these are queued at Background priority
 * on one dispatcher, so they run in queue order after RunCalibration returns, and they share the
 * `plane`, `dimension` and counter fields. CalibrateFromFrames first locks active frames lying
 * near Y = 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using telriNor.MotionCapture;


internal sealed class GroundPlaneCalibrator
{
    Project pProject;
    /// <summary>
    /// Captured from the thread that builds this object. Every queued job runs on that thread when
    /// it processes dispatcher work.
    /// </summary>
    Dispatcher pDispatcher;
    CharacterModel pStudio2;
    EventHandler pCloseDlg;
    /// <summary>
    /// Typed delegates let the lambdas and ImplementGroundPlane be passed to Dispatcher.BeginInvoke
    /// with an argument array.
    /// </summary>
    protected delegate void GroundNormalHandler(List<Vector3> pts);
    protected delegate void NormalSearchHandler(List<Vector3> pts, int index);
    protected delegate void CompletionHandler();

    //dimension of the shape constructed by all positions
    float dimension = 0f;

    /// <summary>
    /// These counters are reset at the start of each fit and counted once for each ordered triple
    /// of distinct points the jobs examine.
    /// </summary>
    int numValidPoints = 0;
    int numTotalPoints = 0;
    int numAbandonedPointCollinear = 0;
    int numAbandonedPointDistance = 0;

    /// <summary>
    /// Used by CalibrateFromFrames: an active frame with |Y| below 0.01 is locked as a ground
    /// point.
    /// </summary>
    float dropPointThreshold = 0.01f;

    /// <summary>
    /// Normal collects area-weighted triangle normals across all jobs; D is set by
    /// ImplementGroundPlane.
    /// </summary>
    Plane plane;
    /// <summary>
    /// Camera 0's height, recorded before any ground transform, so the scale can restore it
    /// afterwards.
    /// </summary>
    float heightOfCamera0;

    public GroundPlaneCalibrator(Project p, CharacterModel s2, EventHandler hdr)
    {
        pStudio2 = s2;
        pProject = p;
        pCloseDlg = hdr;
        pDispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Heron's formula from the three side lengths. For sides 3, 4 and 5: p = 6 and S =
    /// sqrt(6·3·2·1) = 6.
    /// </summary>
    float calculateTriangleArea(Vector3 a, Vector3 b, Vector3 c)
    {
        float lAB, lAC, lBC, p, S;
        Vector3 AB = a - b;
        lAB = AB.Length();
        Vector3 AC = b - c;
        lAC = AC.Length();
        Vector3 BC = c - a;
        lBC = BC.Length();
        p = (lAB + lAC + lBC) / 2;
        S = (float)Math.Sqrt(p * (p - lAB) * (p - lAC) * (p - lBC));
        return S;
    }

    /// <summary>
    /// A triangle is accepted only when all three interior angles lie between 20° and 160°, which
    /// removes nearly collinear triples.
    /// </summary>
    bool isWellShaped(Vector3 a, Vector3 b, Vector3 c)
    {
        bool t1 = checkAngle(a, b, c);
        bool t2 = checkAngle(b, c, a);
        bool t3 = checkAngle(c, a, b);

        if (t1 && t2 && t3)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Measures the angle at vertex `a` between the edges to `b` and `c`. An angle of 10° or 170°
    /// fails, 90° passes, and exactly 20° passes.
    /// </summary>
    bool checkAngle(Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 vec1 = a - b;
        Vector3 vec2 = a - c;
        float angle = VectorMath.AngleBetweenDegrees3D(vec1, vec2);
        float threshold = 20f;
        if (angle > 180 - threshold || angle < threshold)
        {
            return false;
        }
        else return true;
    }

    /// <summary>
    /// Every side must be longer than 20% of `dimension`; with a dimension of 5, each side has to
    /// exceed 1.
    /// </summary>
    bool checkDistanceThreshold(Vector3 a, Vector3 b, Vector3 c)
    {
        bool test1 = checkPairDistance(a, b);
        test1 = test1 && checkPairDistance(b, c);
        test1 = test1 && checkPairDistance(c, a);
        return test1;
    }

    bool checkPairDistance(Vector3 pt1, Vector3 pt2)
    {
        Vector3 vecBetweenPt1Pt2 = pt1 - pt2;
        float distance = vecBetweenPt1Pt2.Length();
        return distance > 0.2f * dimension;
    }


    /// <summary>
    /// Compares all ordered pairs, so the cost grows as n². An empty or one-point list gives 0.
    /// </summary>
    private static float CalcPointDimension(List<Vector3> pts)
    {
        float rv = 0f;
        for (int i = 0; i < pts.Count; ++i)
        {
            for (int j = 0; j < pts.Count; ++j)
            {
                Vector3 d = pts[i] - pts[j];
                rv = Math.Max(rv, d.Length());
            }
        }
        return rv;
    }

    /// <summary>
    /// Only queues work: the normal sum fills in later, when the dispatcher runs the jobs. Each job
    /// fixes one point and tries every ordered pair of other points, so the same triangle is
    /// counted once for each ordering.
    /// </summary>
    private void DoPlaneFitting(List<Vector3> pts)
    {
        numValidPoints = 0;
        numTotalPoints = 0;
        numAbandonedPointCollinear = 0;
        numAbandonedPointDistance = 0;

        dimension = CalcPointDimension(pts);
        plane.Normal = Vector3.Zero;
        for (int i = 0; i < pts.Count; ++i)
        {
            pDispatcher.BeginInvoke(new NormalSearchHandler(
            (points, index) =>
            {
                for (int j = 0; j < points.Count; ++j)
                {
                    for (int k = 0; k < points.Count; ++k)
                    {
                        // Vector3 equality skips triples with repeated positions, including two
                        // frames recorded at the same spot.
                        if ((points[index] != points[j]) && (points[j] != points[k]) && (points[k] != points[index]))
                        {
                            Plane p = new Plane(points[index], points[j], points[k]);
                            Vector3 n = p.Normal;
                            n.Normalize();
                            float a = VectorMath.AngleBetween3D(n, Vector3.Up);
                            // Flipping every normal into the upper hemisphere stops opposite
                            // windings of the same triangle from cancelling each other in the sum.
                            if (a > MathHelper.PiOver2)
                            {
                                n = -n;
                            }
                            if (!isWellShaped(points[index], points[j], points[k]))
                            {
                                numAbandonedPointCollinear++;
                            }
                            else if (!checkDistanceThreshold(points[index], points[j], points[k]))
                            {
                                numAbandonedPointDistance++;

                            }
                            else
                            {
                                float area = calculateTriangleArea(points[index], points[j], points[k]);
                                // Weighting by area lets larger, better-conditioned triangles
                                // count for more in the summed normal.
                                plane.Normal += n * area;
                                numValidPoints++;
                            }
                            numTotalPoints++;
                        }
                    }
                }
                // A repaint after each point's job lets progress show between queued jobs.
                pStudio2.RepaintAndPresent();
            }), DispatcherPriority.Background, new object[] { pts, i });
        }
        // Queued at the same priority after all point jobs, so it runs only after every triangle
        // has been added.
        pDispatcher.BeginInvoke(new GroundNormalHandler(ImplementGroundPlane), DispatcherPriority.Background, new object[] { pts });
    }



    private void ImplementGroundPlane(List<Vector3> pts)
    {
        // If the summed normal is shorter than 0.1, for example because every triangle was
        // rejected, the header is left unchanged.
        if (plane.Normal.Length() >= 0.1)
        {
            plane.Normal.Normalize();

            //calc the translation offset.
            Matrix m = VectorMath.RotationMatrixBetween(plane.Normal, Vector3.Up);

            float calculateD = 0;
            int i;

            for (i = 0; i < pts.Count; ++i)
            {
                // D is the mean height of the points after the fitted normal is rotated onto up.
                // For rotated heights 0.9, 1.0 and 1.1, D is 1.0, and the translation stored below
                // is -1.0.
                calculateD += Vector3.Transform(pts[i], m).Y;
            }
            calculateD /= pts.Count;
            plane.D = calculateD;
            Quaternion r = VectorMath.RotationBetween(plane.Normal, Vector3.Up);
            //apply transform.
            pProject.CalibrationHeader.CameraSystemGroundTranslation = -plane.D;
            pProject.CalibrationHeader.CameraSystemGroundRotation = r;
            // The horizontal translation is cleared and the scale reset to 1, so this application
            // uses only the new rotation and height.
            pProject.CalibrationHeader.CameraSystemGroundTranslation3 = Vector3.Zero;
            pProject.CalibrationHeader.CameraSystemScale = 1f;

            //apply the transformation
            pProject.ApplyCameraSystemTransform();

            // Comparing camera 0's height after the transform with the height saved earlier gives
            // the scale. For example, 2.0 before and 1.6 after gives 1.25; a height near zero
            // keeps the scale at 1 instead of dividing by it.
            float heightOfCamera0_temp = pProject.Cameras[0].Position.Y;
            if (Math.Abs(heightOfCamera0_temp) < VectorMath.Epsilon)
            {
                pProject.CalibrationHeader.CameraSystemScale = 1;
            }
            else
            {
                pProject.CalibrationHeader.CameraSystemScale =
                    Math.Abs(heightOfCamera0) / Math.Abs(heightOfCamera0_temp);
            }
            fixTranslationOfCameraSystem();
        }
    }

    /// <summary>
    /// Applies the transform again with the new scale and recalibrates every frame. It then
    /// averages the negated positions of active frames that have points, drops Y and divides by the
    /// scale. For example, (2,0,4) and (4,0,6) give (-3,0,-5), which becomes (-2.4,0,-4) at a scale
    /// of 1.25. CalibrationFrames is indexed up to Frames.Length.
    /// </summary>
    void fixTranslationOfCameraSystem()
    {
        pProject.ApplyCameraSystemTransform();
        CameraCalibrator calibrator = new CameraCalibrator(pProject, null);
        calibrator.CalibrateAllFrames();
        Vector3 translationToBeAdded = Vector3.Zero;
        int countNr = 0;
        if (pProject.CalibrationFrames != null)
        {
            for (int i = 0; i < pProject.Frames.Length; i++)
            {
                if (pProject.Frames[i].blendPose != null)
                {
                    // Any tracked frame ends the method before a translation is stored.
                    return;
                }
                else
                {
                    CalibrationFrame calibrationFrame = pProject.CalibrationFrames[i];
                    if (calibrationFrame.IsActive && calibrationFrame.Points != null)
                    {
                        translationToBeAdded -= calibrationFrame.Position;
                        countNr++;
                    }
                }
            }
        }
        if (countNr > 0)
        {
            translationToBeAdded /= countNr;
            translationToBeAdded.Y = 0;
            translationToBeAdded /= pProject.CalibrationHeader.CameraSystemScale;
            pProject.CalibrationHeader.CameraSystemGroundTranslation3 = translationToBeAdded;
        }
    }

    /// <summary>
    /// Camera 0's height is saved before anything moves the cameras. The completion callback is
    /// queued even when there are fewer than three points, so the progress indicator is turned off
    /// and the close handler is called in every case.
    /// </summary>
    public void RunCalibration()
    {
        pStudio2.ProgressIndicator.SetEnabled(true);
        pStudio2.RepaintAndPresent();
        heightOfCamera0 = pProject.Cameras[0].Position.Y;

        if (pProject.CalibrationHeader.CameraCalibrationResult != null)
        {
            //apply calibration information to camera
            for (int i = 0; i < pProject.Cameras.Count; ++i)
            {
                // Copying the stored per-camera result and then recalibrating frames makes the
                // point positions reflect that result before the ground points are collected.
                pProject.Cameras[i].Position = pProject.CalibrationHeader.CameraCalibrationResult[i].Position;
                pProject.Cameras[i].Rotation = pProject.CalibrationHeader.CameraCalibrationResult[i].Rotation;
            }
            CameraCalibrator calibrator = new CameraCalibrator(pProject, null);
            calibrator.CalibrateAllFrames();

        }
        List<Vector3> featurePoints = CollectGroundPoints(pProject);
        if (featurePoints.Count >= 3)
        {
            if (pProject.CalibrationHeader.CameraCalibrationResult != null)
            {
                //apply the calibration information, transform the space coords into new cam0 coords .
                pProject.ApplyCameraSystemTransform();
                CameraCalibrator calibrator = new CameraCalibrator(pProject, null);
                calibrator.CalibrateAllFrames();
            }
            DoPlaneFitting(featurePoints);
        }


        pDispatcher.BeginInvoke(new CompletionHandler(
        () =>
        {
            pStudio2.ProgressIndicator.SetEnabled(false);
            pStudio2.RepaintAndPresent();
            pCloseDlg.Invoke(this, new EventArgs());
        }), DispatcherPriority.Background, new object[] { });
    }


    /// <summary>
    /// Does nothing if there are no calibration frames. It scans frames from BeginFrame up to, but
    /// not including, EndFrame, also stopping at Frames.Length. With the 0.01 threshold, Y = 0.004
    /// is locked and Y = 0.02 is not. Locks that were set earlier are never cleared here.
    /// </summary>
    public void CalibrateFromFrames()
    {
        if (pProject.CalibrationFrames != null)
        {
            pStudio2.ProgressIndicator.SetEnabled(true);

            for (int i = pProject.RegionOfInterest.BeginFrame;
                                    i < pProject.RegionOfInterest.EndFrame && i < pProject.Frames.Length; ++i)
            {
                if (pProject.CalibrationFrames[i].IsActive)
                {
                    double a = pProject.CalibrationFrames[i].Position.Y;
                    if (Math.Abs(a) < dropPointThreshold)
                    {
                        pProject.CalibrationFrames[i].IsLocked = true;
                    }
                }
            }
            RunCalibration();
        }
    }

    /// <summary>
    /// Returns the positions of frames that are both active and locked, in frame order. These are
    /// the only points the plane fit uses.
    /// </summary>
    public static List<Vector3> CollectGroundPoints(Project p)
    {
        List<Vector3> rv = new List<Vector3>();
        for (int i = 0; i < p.CalibrationFrames.Length; ++i)
        {
            if (p.CalibrationFrames[i].IsActive &&
                p.CalibrationFrames[i].IsLocked)
            {
                rv.Add(p.CalibrationFrames[i].Position);
            }
        }
        return rv;
    }
}
