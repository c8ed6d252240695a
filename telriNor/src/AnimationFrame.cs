/*
 * Holds one animation sample's poses plus per-frame working state, and copies it. Clone starts
 * from a shallow member copy, then replaces appearance, each camera, motion, the three poses and
 * the matrix cache with fresh copies wherever they are set. Any of these that is null stays null
 * in the copy.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Optics;

public sealed class AnimationFrame
{
    public Pose3D pose;
    public Pose3D blendPose;
    public Pose3D targetPose;

    [NonSerialized]
    public Pose3D scratchPose;

    [NonSerialized]
    public Matrix[] matrixCache;

    [NonSerialized]
    public ActorAppearance appearance;

    [NonSerialized]
    public BoneWeight motion;

    [NonSerialized]
    public List<Camera> cameras;

    [NonSerialized]
    public Vector3[] positions;

    [NonSerialized]
    public float?[] scales;

    [NonSerialized]
    public Quaternion?[] rotations;

    /// <summary>
    /// The weight starts at 1 for every new frame. MemberwiseClone carries it over unchanged.
    /// </summary>
    [NonSerialized]
    public float weight = 1f;

    public AnimationFrame()
    {
    }

    /// <summary>
    /// positions, scales, rotations and scratchPose are not replaced, so the clone shares those
    /// arrays and that object with the source.
    /// </summary>
    public AnimationFrame Clone()
    {
        AnimationFrame frame = (AnimationFrame)this.MemberwiseClone();

        if (this.appearance != null)
        {
            frame.appearance = this.appearance.Clone();
        }

        if (this.cameras != null)
        {
            frame.cameras = new List<Camera>();
            // Every entry must be non-null, because each one is cloned.
            foreach (Camera camera in this.cameras)
            {
                frame.cameras.Add(camera.Clone());
            }
        }

        if (this.motion != null)
        {
            frame.motion = this.motion.Clone();
        }

        if (this.pose != null)
        {
            frame.pose = this.pose.Clone();
        }

        if (this.blendPose != null)
        {
            frame.blendPose = this.blendPose.Clone();
        }

        if (this.targetPose != null)
        {
            frame.targetPose = this.targetPose.Clone();
        }

        if (this.matrixCache != null)
        {
            // Matrix is a struct, so the copied array holds independent values.
            frame.matrixCache = new Matrix[this.matrixCache.Length];
            Array.Copy(this.matrixCache, frame.matrixCache, this.matrixCache.Length);
        }

        return frame;
    }
}
