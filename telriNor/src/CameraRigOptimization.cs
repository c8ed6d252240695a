/*
 * Sets up a minimization over camera rig placement for the differential evolution solver. Camera 0
 * stays fixed, and every other camera gets three parameters: an X and Z shift and a rotation about
 * the Y axis, applied on top of its pose cloned at construction. Evaluate applies each candidate
 * vector to the live project cameras, clones the resulting poses and scores every snapshot. Each
 * score sums, over the good calibration frames in the region of interest, a pairwise error between
 * each two cameras' transformed points and normals. ApplyBest writes the current parameter vector
 * back onto the project cameras.
 */
using telriNor.MotionCapture;
using telriNor.Optics;
using Microsoft.Xna.Framework;
using System;

internal sealed class CameraRigOptimization : OptimizationProblem
{
    protected Project project;
    protected Camera[] originalCameras;
    /// <summary>
    /// When set, a half turn is added to each azimuth and the normal angle is measured as π minus
    /// the angle, so anti-parallel normals count as matched.
    /// </summary>
    private readonly bool allowNegativeAzimuth;
    /// <summary>
    /// When set, the search uses narrow ranges (0.5 for position, 0.2 for rotation) and skips the
    /// azimuth correction; otherwise the ranges are 4 and 1.5.
    /// </summary>
    private readonly bool fixedFocusLength;

    public CameraRigOptimization(Project prj, bool isAngularDistributionNeeded, bool isFixed)
    {
        allowNegativeAzimuth = isAngularDistributionNeeded;
        fixedFocusLength = isFixed;

        project = prj;
        // Poses at construction; every candidate is applied relative to these, so candidates never
        // build on each other.
        originalCameras = new Camera[prj.Cameras.Count];
        for (int i = 0; i < originalCameras.Length; i++)
        {
            originalCameras[i] = prj.Cameras[i].Clone();
        }

        // Starts with an all-zero vector, which, once applied, leaves the position of every camera
        // at its original value.
        SetParameters(new double[GetParameterCount()]);
    }

    public override int GetParameterCount()
    {
        const int dimension = 3;
        // Camera 0 is the reference and has no parameters; for example, 4 cameras give 9.
        return dimension * (project.Cameras.Count - 1);
    }

    public override int GetSampleCount()
    {
        // At least 64 samples, or ten per parameter: 9 parameters give 90, and 3 give 64.
        return Math.Max(64, 10 * GetParameterCount());
    }

    public override bool IsMaximizing()
    {
        // Scores are error sums, so lower is better.
        return false;
    }

    public void ApplyBest()
    {
        ApplyParameters(GetParameters());
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] alternatives)
    {
        double[] scores = new double[GetSampleCount()];

        Camera[][] bakedCameras = new Camera[GetSampleCount()][];
        for (int i = 0; i < GetSampleCount(); ++i)
        {
            bakedCameras[i] = new Camera[project.Cameras.Count];
            // This overwrites the live project cameras, so after the loop they hold the last
            // sample's pose.
            ApplyParameters(alternatives[i]);
            for (int j = 0; j < project.Cameras.Count; j++)
            {
                bakedCameras[i][j] = project.Cameras[j].Clone();
            }
        }

        // The scores array starts at zero and ScoreSamples adds into it.
        ScoreSamples(bakedCameras, scores);

        return scores;
    }

    protected void ApplyParameters(double[] values)
    {
        int index = 0;
        for (int i = 1; i < project.Cameras.Count; ++i)
        {
            // Resetting to the original pose first makes the offset relative to the stored pose
            // rather than to the previous candidate.
            project.Cameras[i].Position = originalCameras[i].Position;
            project.Cameras[i].Rotation = originalCameras[i].Rotation;

            // index advances by three per camera, so camera i reads values[3*(i-1)] through
            // values[3*(i-1)+2].
            ApplyCameraOffset(ref index, values, i);
        }
    }

    private void ApplyCameraOffset(ref int currentIndex, double[] values, int cameraIndex)
    {
        float positionRange = fixedFocusLength ? 0.5f : 4f;
        float rotationRange = fixedFocusLength ? 0.2f : 1.5f;

        float offsetX = (float)values[currentIndex++] * positionRange;
        float offsetZ = (float)values[currentIndex++] * positionRange;
        // Y is zero, so cameras move only in the horizontal plane.
        Vector3 pointCoord = new Vector3(offsetX, 0f, offsetZ);
        project.Cameras[cameraIndex].Position = originalCameras[cameraIndex].Position + pointCoord;

        float azimuth = (float)values[currentIndex++] * rotationRange;

        if (!fixedFocusLength)
        {
            if (allowNegativeAzimuth)
            {
                azimuth += MathHelper.Pi;
            }

            // Angular gap between this camera's original azimuth and camera 0's, folded into 0..π;
            // for example, a gap of 5.0 becomes 2π − 5.0 ≈ 1.28.
            float azimuthDiff = Math.Abs(originalCameras[cameraIndex].Azimuth - originalCameras[0].Azimuth);
            if (azimuthDiff > Math.PI)
            {
                azimuthDiff = MathHelper.TwoPi - azimuthDiff;
            }

            // With a zero parameter the applied rotation is therefore minus the gap, or a half
            // turn minus the gap.
            azimuth -= azimuthDiff;
        }

        Quaternion quat = Quaternion.CreateFromAxisAngle(Vector3.UnitY, azimuth);
        quat.Normalize();

        // The Y-axis rotation is combined on the left of the stored rotation.
        project.Cameras[cameraIndex].Rotation = quat * originalCameras[cameraIndex].Rotation;
    }

    private void ScoreSamples(Camera[][] bakedCameras, double[] scores)
    {
        for (int i = 0; i < GetSampleCount(); i++)
        {
            scores[i] += CalculateLikelihood(bakedCameras[i]);
        }
    }

    private double CalculateLikelihood(Camera[] cameras)
    {
        double score = 0;

        // EndFrame is exclusive, and frames failing IsGoodFrame add nothing.
        for (int i = project.RegionOfInterest.BeginFrame; i < project.RegionOfInterest.EndFrame; i++)
        {
            var item = project.CalibrationFrames[i];
            if (KinectCalibrationStatistics.IsGoodFrame(item))
            {
                score += ComputeFrameError(item, cameras);
            }
        }

        return score;
    }

    private double ComputeFrameError(CalibrationFrame frame, Camera[] cameras)
    {
        double dist = 0;

        // Each unordered camera pair is visited once; ChildCache and VisibilityCache are indexed
        // by the camera's position in the cameras array.
        for (int l = 0; l < cameras.Length - 1; l++)
        {
            for (int r = l + 1; r < cameras.Length; r++)
            {
                var lCam = cameras[l];
                var rCam = cameras[r];

                var ls = frame.ChildCache[l];
                var lb = frame.VisibilityCache[l];
                var rs = frame.ChildCache[r];
                var rb = frame.VisibilityCache[r];
                if (lb == null || rb == null)
                    continue;

                // Only entries whose visibility flag is false on both sides take part.
                for (var i = 0; i < ls.Length; i++)
                {
                    if (lb[i] == false)
                    {
                        for (var j = 0; j < rs.Length; j++)
                        {
                            if (rb[j] == false)
                            {
                                // When the right list is longer, only j ≥ i is paired.
                                // When the left list is longer, only j ≤ i. With equal lengths
                                // only i == j is paired.
                                if ((rs.Length > ls.Length && i <= j) ||
                                    (rs.Length < ls.Length && i >= j) ||
                                    i == j)
                                {
                                    var p1 = ls[i];

                                    Vector3 pos0 = Vector3dExtensions.ToXnaVector3(p1.origin);
                                    Vector3 dir0 = Vector3dExtensions.ToXnaVector3(p1.normal);
                                    
                                    // Normals are flipped to point toward negative Z in camera
                                    // space before rotation, so both sides of a pair use the same
                                    // sign convention.
                                    if (dir0.Z > 0)
                                    {
                                        dir0 = -dir0;
                                    }

                                    var p2 = rs[j];

                                    Vector3 pos1 = Vector3dExtensions.ToXnaVector3(p2.origin);
                                    Vector3 dir1 = Vector3dExtensions.ToXnaVector3(p2.normal);
                                    
                                    if (dir1.Z > 0)
                                    {
                                        dir1 = -dir1;
                                    }

                                    // Points go to world space by rotating with the camera
                                    // rotation and then adding its position; normals are only
                                    // rotated.
                                    pos0 = Vector3.Transform(pos0, lCam.Rotation) + lCam.Position;
                                    pos1 = Vector3.Transform(pos1, rCam.Rotation) + rCam.Position;

                                    dir0 = Vector3.Transform(dir0, lCam.Rotation);
                                    dir1 = Vector3.Transform(dir1, rCam.Rotation);

                                    // Clamping keeps Acos defined when rounding pushes the dot
                                    // product just past ±1.
                                    var cosVal = Math.Min(1f, Math.Max(-1f, Vector3.Dot(dir0, dir1)));
                                    var angle = Math.Acos(cosVal);

                                    if (allowNegativeAzimuth)
                                    {
                                        angle = Math.PI - angle;
                                    }

                                    double posL2 = (pos0 - pos1).Length();
                                    // Squared distance is weighted three times as much as squared
                                    // angle: a distance of 0.1 and an angle of 0.2 add 0.03 + 0.04
                                    // = 0.07.
                                    dist += (posL2 * posL2 * 3) + (angle * angle);
                                }
                            }
                        }
                    }
                }
            }
        }

        return dist;
    }
}
