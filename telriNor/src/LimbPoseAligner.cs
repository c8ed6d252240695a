/*
 * Fits one limb of a character to target end points by running Nelder-Mead over a limb objective
 * and writing the result into the caller's pose. The values of the bone map belong to the
 * character being posed. SolveLimb does the work synchronously. SolveLimbAsync queues the same
 * work on the thread pool, and each WaitForCompletion call consumes one finished job.
 */
using System;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Optimization;

public sealed class LimbPoseAligner
{
    Limb3D limb;
    Dictionary<Bone3D, Bone3D> boneMap;
    Vector3[] endPoints;
    Pose3D pose;
    Character3D character;
    Quaternion[] startWorldRotations;
    Quaternion endWorldRotation;
    Bone3D endTranslatedBone;
    LimbFitObjective limbFit;
    NelderMeadOptimizer nelderMead;
    DoubleVector solutionStart;
    LimbFitObjective limbFit2;
    NelderMeadOptimizer nelderMead2;
    DoubleVector solutionStart2;
    Stopwatch timer;
    bool finishedWork;
    object lockObject = new object();
    AutoResetEvent resetEvent = new AutoResetEvent(false);
    int completedJobs;

    public LimbPoseAligner(Limb3D limb, Dictionary<Bone3D, Bone3D> boneMap)
    {
        this.limb = limb;
        this.boneMap = boneMap;
        // Takes the character from the first mapped bone, so the map must not be empty; First
        // throws otherwise.
        this.character = boneMap.Values.First().Character;
        if (boneMap.ContainsKey(limb.EndBone))
            this.endTranslatedBone = boneMap[limb.EndBone];
        else this.endTranslatedBone = null;
        this.timer = new Stopwatch();
    }

    public void SolveLimb(Vector3[] endPoints, Pose3D currentPose)
    {
        // Start without a reset resumes the stopwatch, so it accumulates time across all solves.
        timer.Start();
        this.endPoints = endPoints;
        this.pose = currentPose;
        this.startWorldRotations = character.ToAbsoluteRotations(pose);
        // The limb is solved only when its parent, child and end bones are all mapped. Otherwise
        // the pose is left as it was.
        if (boneMap.ContainsKey(limb.ParentBone))
        {
            if (boneMap.ContainsKey(limb.ChildBone) && boneMap.ContainsKey(limb.EndBone))
            {
                endWorldRotation = startWorldRotations[endTranslatedBone.Index];
                this.limbFit = new LimbFitObjective(limb, boneMap, endPoints, endWorldRotation, currentPose, false);
                solutionStart = new DoubleVector(limbFit.GetDimension(), 0.0);
                this.nelderMead = new NelderMeadOptimizer(limbFit, 90);
                nelderMead.SetZeroStep(10.0);
                nelderMead.MinimizeFrom(solutionStart);
                this.limbFit.ApplyDefaultParameters(currentPose);
                // Restores the end bone's world rotation from before the fit. Its local rotation
                // is the inverse of the parent's absolute rotation times the saved world rotation,
                // computed from the pose after ApplyDefaultParameters has written the fitted
                // parameters.
                currentPose.Rotations[endTranslatedBone.Index] = Quaternion.Inverse(endTranslatedBone.Parent.GetAbsoluteRotation(currentPose)) * endWorldRotation;
                // A second pass with a smaller zero step (1.0 instead of 10.0) runs only when the
                // end bone's first child is also mapped.
                if (boneMap.ContainsKey(limb.EndBone.Children[0]))
                {
                    this.limbFit2 = new LimbFitObjective(limb, boneMap, endPoints, endWorldRotation, currentPose, true);
                    solutionStart2 = new DoubleVector(limbFit2.GetDimension(), 0.0);
                    this.nelderMead2 = new NelderMeadOptimizer(limbFit2, 100);
                    nelderMead2.SetZeroStep(1.0);
                    nelderMead2.MinimizeFrom(solutionStart2);
                    this.limbFit2.ApplyDefaultParameters(currentPose);
                }
            }
        }
        timer.Stop();
    }

    public void SolveLimbAsync(Vector3[] endPoints, Pose3D currentPose)
    {
        lock (lockObject)
        {
            this.endPoints = endPoints;
            this.pose = currentPose;
            ThreadPool.QueueUserWorkItem(delegate(Object state)
            {
                // The worker holds the lock for the whole solve, so jobs on one aligner run one
                // after another. WaitForCompletion cannot read the count while a solve is running,
                // and the event is set only after the lock is released.
                lock (lockObject)
                {
                    finishedWork = true;
                    this.SolveLimb(endPoints, currentPose);
                    completedJobs++;
                }
                resetEvent.Set();
            });
        }
    }

    public void WaitForCompletion()
    {
        // Each finished job is counted, so each one lets one wait through; the event only wakes
        // the waiter to check the count again.
        while (true)
        {
            lock (lockObject)
            {
                if (completedJobs > 0)
                {
                    completedJobs--;
                    finishedWork = false;
                    return;
                }
            }
            resetEvent.WaitOne();
        }
    }
}
