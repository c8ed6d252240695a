/*
 * Picks a random subset of cameras and calibration frames from a motion capture project. It
 * estimates the pose of each picked camera relative to the first picked one, refines all poses
 * with a Nelder-Mead fit, and scores the result. The constructor runs these steps in a fixed order
 * and leaves the refined poses written into the project's cameras, keeping a copy that
 * RestoreCameras can put back. Camera poses in the project are shared mutable state: the chain
 * step, the penalty evaluation and the origin adjustment all write into them directly. The stored
 * score rises with the share of frames that pass the trust threshold and drops when camera pairs
 * point nearly the same way.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class CameraCalibrationSolver {
    #region Constructors
    /// <summary>
    /// cameraIds supplies the candidate cameras, and its first entry is the reference camera.
    /// proCamerasCount cameras are drawn from it, and there must be at least two because the
    /// baseline uses the first two picks. trustCoefficient is passed to the frame validation used
    /// for scoring.
    /// </summary>
    public CameraCalibrationSolver(telriNor.MotionCapture.Project project,
        int[] cameraIds, int proCamerasCount, float trustCoefficient) {

        this.mProject = project;
        this.mCameras = cameraIds;
        this.mProCamerasCount = proCamerasCount;
        this.mTrustCoeff = trustCoefficient;

        // The reference pose is read before InitializeCameras and Calibrate move any camera, so
        // AdjustCameraSystemToWorldOrigin can restore it afterwards.
        mFirstCameraId = cameraIds[0];
        mCameraSystemPosition = project.Cameras[this.mFirstCameraId].Position;
        mCameraSystemRotation = project.Cameras[this.mFirstCameraId].Rotation;

        // Must run first, because the chain step and the fitter both need the picked cameras and
        // calibration frames.
        this.InitializeRois();

        this.InitializeCameras();

        this.Calibrate();

        // Scored once here; GetCost returns this value, and later camera changes do not update it.
        this.mCurrentEnergy = this.GetPenalty();
        
    }
    #endregion

    #region Private Methods

    private void InitializeRois() {
        // Draws proCamerasCount distinct camera ids at random; despite the field name, these index
        // project cameras.
        this.mPoseFrames = GetRoi(this.mCameras, this.mProCamerasCount);

        // Snapshot clones, index-aligned with mPoseFrames; RestoreCameras copies them back into
        // the project.
        this.mCopiedCameras = new telriNor.Optics.Camera[this.mProCamerasCount];
        for (int idx = 0; idx < this.mProCamerasCount; ++idx)
            this.mCopiedCameras[idx] = mProject.Cameras[this.mPoseFrames[idx]].Clone();

        // Distance between the first two picked cameras, measured before any estimation changes
        // them.
        this.mBaseLineLength = (mProject.Cameras[this.mPoseFrames[1]].Position
              - mProject.Cameras[this.mPoseFrames[0]].Position).Length();

        // Holds every frame number of the region of interest; for example, BeginFrame 100 with 5
        // frames gives 100 to 104.
        this.mCalibrFrameCounters = new int[mProject.RegionOfInterest.FramesCount];
        for (int idx = 0; idx < this.mCalibrFrameCounters.Length; ++idx)
            this.mCalibrFrameCounters[idx] = idx + mProject.RegionOfInterest.BeginFrame;

        // Eight of those frames are drawn at random for calibration, so the region must hold at
        // least eight frames.
        this.mCalibrFrames2d = GetRoi(this.mCalibrFrameCounters, 8);

        this.mPoseEstimator = new CameraCalibrator(mProject, this.mPoseFrames);
    }

    /// <summary>
    /// Samples without replacement: on pass i the list is rebuilt, the i earlier picks are removed,
    /// and a uniform index is drawn from the Length - i ids left. With ids {4,7,9} and count 2, a
    /// first pick of 7 leaves {4,9} for the second pick. A count above framesIds.Length makes the
    /// index fall outside the list.
    /// </summary>
    private static int[] GetRoi(int[] framesIds, int count) {
        System.Collections.Generic.List<int> roi = new System.Collections.Generic.List<int>();

        System.Collections.Generic.List<int> selection =
            new System.Collections.Generic.List<int>(framesIds);

        for (int i = 0; i < count; ++i) {
            selection.Clear();
            selection.AddRange(framesIds);

            for (int j = 0; j < i; ++j)
                selection.Remove(roi[j]);

            double leftFrames = framesIds.Length - i;

            // NextDouble is below 1, so the floored index stays under leftFrames.
            int id = (int)System.Math.Floor(mRnd.NextDouble() * leftFrames);

            roi.Add(selection[id]);
        }

        int[] arr = roi.ToArray();
        TrimForBasic(arr);
        return arr;
    }

    private static void TrimForBasic(int[] arr) {
    }

    private void InitializeCameras() {
        // Each other picked camera is posed relative to the first picked one, whose own pose is
        // left as is; each result is copied into the snapshot.
        for (int i = 1; i < this.mProCamerasCount; ++i) {
            this.ChainEstimationIteration(this.mPoseFrames[0], this.mPoseFrames[i]);
            telriNor.Optics.Camera cam = mProject.Cameras[this.mPoseFrames[i]];
            this.mCopiedCameras[i].Position = cam.Position;
            this.mCopiedCameras[i].Rotation = cam.Rotation;
        }
    }

    private void Calibrate() {
        // The fitter gets the picked cameras and the calibration frames. The search starts from an
        // all-zero parameter vector with an initial step of 0.1, and the optimizer is given 150.
        CameraCalibrationFitter fitter = new CameraCalibrationFitter(
                this.mProject,
                this.mPoseFrames,
                this.mCalibrFrames2d);
        NelderMeadOptimizer f = new NelderMeadOptimizer(fitter, 150);

        f.SetZeroStep(0.1);

        var x0 = new telriNor.Optimization.DoubleVector(fitter.GetDimension(), 0.0);
        f.MinimizeFrom(x0);
        // Writes the fitted parameters into the project cameras; the world alignment follows so
        // the reference camera regains its captured pose.
        fitter.ApplyCurrentParameters();
        this.AdjustCameraSystemToWorldOrigin();
        // Refreshes the snapshot so RestoreCameras returns to the calibrated poses.
        for (int i = 0; i < this.mProCamerasCount; ++i) {
            telriNor.Optics.Camera projectCam = mProject.Cameras[mPoseFrames[i]];
            mCopiedCameras[i].Position = projectCam.Position;
            mCopiedCameras[i].Rotation = projectCam.Rotation;
        }
    }
    #endregion

    #region Chain estimation

    /// <summary>
    /// Clears every calibration frame flag and sets it only on the picked frames. Each picked
    /// frame's point for both cameras is converted into centred, scale-normalised coordinates, and
    /// ProcrustesAligner proposes candidate relative poses. The candidate with the lowest
    /// reprojection error becomes the target camera's pose.
    /// </summary>
    private void ChainEstimationIteration(int baseCameraId, int targetCameraId) {
        Microsoft.Xna.Framework.Vector2[] cam1Frames =
            new Microsoft.Xna.Framework.Vector2[this.mCalibrFrames2d.Length];
        Microsoft.Xna.Framework.Vector2[] cam2Frames
            = new Microsoft.Xna.Framework.Vector2[this.mCalibrFrames2d.Length];

        // Обнуляем это, чтобы все синхро кадры автоматически НЕ шли в расчет.
        for (int i = 0; i < this.mProject.Frames.Length; ++i)
            this.mProject.CalibrationFrames[i].Dirty = false;

        for (int i = 0; i < this.mCalibrFrames2d.Length; ++i) {
            int frameId = this.mCalibrFrames2d[i];
            this.mProject.CalibrationFrames[frameId].Dirty = true;
            Microsoft.Xna.Framework.Vector2[] fr2d = this.mProject.CalibrationFrames[frameId].Points;
            cam1Frames[i] = Image2Cam(fr2d[baseCameraId], baseCameraId);
            cam2Frames[i] = Image2Cam(fr2d[targetCameraId], targetCameraId);
        }

        Microsoft.Xna.Framework.Matrix[] candidates =
            ProcrustesAligner.Align(cam1Frames, cam2Frames);

        telriNor.Optics.Camera best =
            this.EvaluatePossibleCameraExtrinsics(candidates, baseCameraId, targetCameraId);
        this.mProject.Cameras[targetCameraId].Rotation = best.Rotation;
        this.mProject.Cameras[targetCameraId].Position = best.Position;
    }

    /// <summary>
    /// Divides centred coordinates by vertDiff: the pixel height at which the camera, placed at the
    /// origin with identity rotation, images the point (0, 1, -1), whose vertical offset equals its
    /// depth. With vertDiff 240, a point 120 pixels above the centre becomes 0.5, so both cameras'
    /// points share a scale.
    /// </summary>
    private Microsoft.Xna.Framework.Vector2 Image2Cam(Microsoft.Xna.Framework.Vector2 point, int cameraId) {
        telriNor.Optics.Camera cam = this.mProject.Cameras[cameraId].Clone();
        cam.Position = Microsoft.Xna.Framework.Vector3.Zero;
        cam.Rotation = Microsoft.Xna.Framework.Quaternion.Identity;
        Microsoft.Xna.Framework.Vector3 res = cam.Project(new Microsoft.Xna.Framework.Vector3(
            0, 1, -1));
        float vertDiff = -res.Y + (this.mProject.Cameras[cameraId].ResolutionHeight / 2.0f);

        Microsoft.Xna.Framework.Vector2 result = this.Img2Img(point, cameraId);
        
        result.X /= vertDiff;
        result.Y /= vertDiff;

        return result;
    }
    /// <summary>
    /// Moves the origin to the image centre and flips Y so that up is positive; in a 640x480 image
    /// the pixel (400, 100) becomes (80, 140).
    /// </summary>
    private Microsoft.Xna.Framework.Vector2 Img2Img(Microsoft.Xna.Framework.Vector2 point, int cameraId) {
        float w_2 = this.mProject.Cameras[cameraId].ResolutionWidth / 2;
        float h_2 = this.mProject.Cameras[cameraId].ResolutionHeight / 2;

        Microsoft.Xna.Framework.Vector2 r = new Microsoft.Xna.Framework.Vector2();
        r.X = point.X - w_2;
        r.Y = -point.Y + h_2;
        return r;
    }

    /// <summary>
    /// Image position of the target camera's centre as seen by the base camera, with depth dropped.
    /// </summary>
    private Microsoft.Xna.Framework.Vector2 Project2d(int baseCameraId, int targetCameraId) {
        Microsoft.Xna.Framework.Vector3 v3 
            = this.mProject.Cameras[baseCameraId].Project(
                this.mProject.Cameras[targetCameraId].Position);
        return new Microsoft.Xna.Framework.Vector2(v3.X, v3.Y);
    }

    /// <summary>
    /// Tries each candidate in turn and keeps the lowest penalty; returns null when the list is
    /// empty. Each evaluation writes its candidate into the project, so the target camera holds the
    /// last candidate until the caller overwrites it with the best.
    /// </summary>
    private telriNor.Optics.Camera EvaluatePossibleCameraExtrinsics(
            Microsoft.Xna.Framework.Matrix[] candidates, int baseCameraId, int targetCameraId) {
        telriNor.Optics.Camera best = null;
        double minimal = float.MaxValue;

        for (int i = 0; i < candidates.Length; ++i) {
            telriNor.Optics.Camera current = this.FromExtrinsicToCamera(candidates[i], baseCameraId, targetCameraId);
            double penalty = this.GetPenaltyForCameraPosition(current, baseCameraId, targetCameraId);

            if (penalty < minimal) {
                minimal = penalty;
                best = current;
            }
        }

        return best;
    }
    
    private telriNor.Optics.Camera FromExtrinsicToCamera(
            Microsoft.Xna.Framework.Matrix extrinsic,
            int baseCameraId, int targetCameraId) {
        // The candidate's translation is relative to the base camera, so it is rotated by the base
        // orientation before being added to the base position.
        Microsoft.Xna.Framework.Vector3 movedPos = Microsoft.Xna.Framework.Vector3.Transform(
            extrinsic.Translation, this.mProject.Cameras[baseCameraId].Rotation);
        
        Microsoft.Xna.Framework.Matrix rotMatrix = extrinsic;
        // Stripping the translation and setting M44 leaves a pure rotation matrix for Decompose;
        // the scale and position outputs are discarded.
        rotMatrix.Translation = Microsoft.Xna.Framework.Vector3.Zero;
        rotMatrix.M44 = 1.0f;
        Microsoft.Xna.Framework.Vector3 scaleRotModifyMatrix;
        Microsoft.Xna.Framework.Quaternion modifyOrientation;
        Microsoft.Xna.Framework.Vector3 position;
        rotMatrix.Decompose(out scaleRotModifyMatrix, out modifyOrientation, out position);

        telriNor.Optics.Camera modifiedCamera = this.mProject.Cameras[targetCameraId].Clone();
        // Composes the base orientation with the relative rotation.
        modifiedCamera.Rotation = this.mProject.Cameras[baseCameraId].Rotation * modifyOrientation;
        modifiedCamera.Position = movedPos + this.mProject.Cameras[baseCameraId].Position;

        return modifiedCamera;
    }
    
    /// <summary>
    /// Writes the candidate into the project's target camera, triangulates each picked frame with
    /// the pair, and sums the reprojection error in both cameras.
    /// </summary>
    private double GetPenaltyForCameraPosition(
            telriNor.Optics.Camera modified, int baseCameraId, int targetCameraId) {
        this.mProject.Cameras[targetCameraId].Rotation = modified.Rotation;
        this.mProject.Cameras[targetCameraId].Position = modified.Position;

        double result = 0.0;
        for (int i = 0; i < this.mCalibrFrames2d.Length; ++i) {
            CameraCalibrator.
            Triangulate(
                this.mCalibrFrames2d[i], this.mProject,
                baseCameraId, targetCameraId);

            result += CameraCalibrator.GetFrameError(this.mCalibrFrames2d[i], this.mProject, baseCameraId);
            result += CameraCalibrator.GetFrameError(this.mCalibrFrames2d[i], this.mProject, targetCameraId);
        }

        return result;
    }
    
    private void AdjustCameraSystemToWorldOrigin() {
        telriNor.Optics.Camera referenceCamera = this.mProject.Cameras[mFirstCameraId];
        // Multiplying this delta by the current reference rotation gives the captured one.
        // Applying it to every picked camera's position and rotation turns the whole rig back
        // while keeping relative poses.
        Microsoft.Xna.Framework.Quaternion orBeforeAsDelta
            = this.mCameraSystemRotation * Microsoft.Xna.Framework.Quaternion.Inverse(referenceCamera.Rotation);
        
        orBeforeAsDelta.Normalize();

        for (int i = 0; i < this.mProCamerasCount; ++i) {
            telriNor.Optics.Camera cam = mProject.Cameras[mPoseFrames[i]];
            Microsoft.Xna.Framework.Vector3 modPos
                = Microsoft.Xna.Framework.Vector3.Transform(cam.Position, orBeforeAsDelta);

            Microsoft.Xna.Framework.Quaternion modRot = orBeforeAsDelta * cam.Rotation;
            modRot.Normalize();

            cam.Position = modPos;
            cam.Rotation = modRot;
        }

        // Taken after the rotation pass so the offset matches the rotated positions. Subtracting
        // it from every picked camera shifts the rig so the reference returns to its captured
        // position.
        Microsoft.Xna.Framework.Vector3 measuredBeforePosAsDelta
            = referenceCamera.Position - this.mCameraSystemPosition;

        for (int i = 0; i < this.mProCamerasCount; ++i) {
            telriNor.Optics.Camera subjt = mProject.Cameras[this.mPoseFrames[i]];
            subjt.Position -= measuredBeforePosAsDelta;
        }
    }

    /// <summary>
    /// Rescales positions about the first picked camera so the first two are again mBaseLineLength
    /// apart; a measured 2.0 against a stored 1.0 halves every offset from the first camera. The
    /// snapshot is then refreshed.
    /// </summary>
    private void ScalePosition() {
        telriNor.Optics.Camera cam1 = this.mProject.Cameras[mPoseFrames[0]];
        telriNor.Optics.Camera cam2 = this.mProject.Cameras[mPoseFrames[1]];
        float estBase = (cam2.Position - cam1.Position).Length();
        float scaleFactor = this.mBaseLineLength / estBase;
        for (int i = 1; i < this.mProCamerasCount; ++i) {
            telriNor.Optics.Camera cam = this.mProject.Cameras[mPoseFrames[i]];
            Microsoft.Xna.Framework.Vector3 movedCenter
                = cam.Position - cam1.Position;
            movedCenter *= scaleFactor;
            Microsoft.Xna.Framework.Vector3 invMoved
                = cam1.Position + movedCenter;
            cam.Position = invMoved;
        }

        for(int i = 1; i < this.mProCamerasCount; ++i) {
            telriNor.Optics.Camera subject
                = mProject.Cameras[mPoseFrames[i]];
            this.mCopiedCameras[i].Position = subject.Position;
            this.mCopiedCameras[i].Rotation = subject.Rotation;
        }
    }

    /// <summary>
    /// Runs calibration and threshold validation, then adds the share of valid frames, from 0 to 1,
    /// to a penalty that is zero or negative; framesCount must be nonzero.
    /// </summary>
    private double GetPenalty() {
        this.mPoseEstimator.CalibrateAllFrames();
        this.mPoseEstimator.ValidateFramesByThreshold(this.mTrustCoeff);

        double validFrames = this.mPoseEstimator.CountValidFrames();
        double framesCount = this.mProject.RegionOfInterest.FramesCount;
        double validRatio = (validFrames / framesCount);

        double penalty = this.GetAdditionalPenalty();

        return validRatio + penalty;
    }

    /// <summary>
    /// Pair keys and values index mPoseFrames. If the absolute angles between viewing directions
    /// sum below minAngle per pair, the score falls linearly toward -100 at zero. With 3 pairs the
    /// threshold is about 1.178, and a sum of 0.589 gives -50. With no pairs the threshold is 0 and
    /// no penalty applies.
    /// </summary>
    private double GetAdditionalPenalty() {
        float angleSum = 0;
        for (int i = 0; i < this.mPoseEstimator.cameraPairs.Count; ++i) {
            System.Collections.Generic.KeyValuePair<int, int> pair =
                this.mPoseEstimator.cameraPairs[i];

            var camOne = mProject.Cameras[mPoseFrames[pair.Key]];
            var camTwo = mProject.Cameras[mPoseFrames[pair.Value]];

            float angle = VectorMath.AngleBetween3D(
                camOne.Direction, camTwo.Direction);

            angleSum += System.Math.Abs(angle);
        }

        float minAngle = 0.3926991f;

        float threshold = minAngle * this.mPoseEstimator.cameraPairs.Count;

        double additionalPenalty = 0.0;
        if (angleSum < threshold) {
            additionalPenalty = -100.0
                * ((threshold - angleSum) / threshold);
        }

        return additionalPenalty;
    }
    #endregion

    #region Fields
    private readonly telriNor.MotionCapture.Project mProject;
    private readonly int[] mCameras;
    private readonly float mTrustCoeff;
    private readonly int mProCamerasCount;

    private readonly int mFirstCameraId;
    private readonly Microsoft.Xna.Framework.Vector3 mCameraSystemPosition;
    private readonly Microsoft.Xna.Framework.Quaternion mCameraSystemRotation;

    private float mBaseLineLength;
    private int[] mCalibrFrameCounters;
    /// <summary>
    /// Frame numbers drawn for the chain step and the fitter.
    /// </summary>
    private int[] mCalibrFrames2d;

    /// <summary>
    /// Project camera ids picked for calibration.
    /// </summary>
    private int[] mPoseFrames;

    private telriNor.Optics.Camera[] mCopiedCameras;
    

    private CameraCalibrator mPoseEstimator;
    private double mCurrentEnergy;

    /// <summary>
    /// Shared by all instances and unseeded, so the picks differ between runs.
    /// </summary>
    private static System.Random mRnd = new System.Random();

    #endregion

    public double GetCost() {
        return this.mCurrentEnergy;
    }

    /// <summary>
    /// Writes the snapshot poses back into the picked project cameras.
    /// </summary>
    public void RestoreCameras() {
        for (int idx = 0; idx < this.mProCamerasCount; ++idx) {
            telriNor.Optics.Camera cam = mProject.Cameras[mPoseFrames[idx]];
            cam.Position = this.mCopiedCameras[idx].Position;
            cam.Rotation = this.mCopiedCameras[idx].Rotation;
        }
    }

    /// <summary>
    /// Re-runs calibration and validation on the current camera poses without changing the stored
    /// cost.
    /// </summary>
    public void PrepareErrorModel() {
        this.mPoseEstimator.CalibrateAllFrames();
        this.mPoseEstimator.ValidateFramesByThreshold(this.mTrustCoeff);
    }

    /// <summary>
    /// Marks only the picked calibration frames as dirty, matching the flags the chain step sets.
    /// </summary>
    public void ClearCalibrationFlags() {
        for (int i = 0; i < mProject.Frames.Length; ++i)
            this.mProject.CalibrationFrames[i].Dirty = false;

        for (int i = 0; i < mCalibrFrames2d.Length; ++i)
            this.mProject.CalibrationFrames[this.mCalibrFrames2d[i]].Dirty = true;
    }
}
