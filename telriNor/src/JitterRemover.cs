/*
 * Smooths captured animation over the project's region of interest. The public RemoveJitter shows
 * the progress indicator and then calls Init, which widens the range by up to three frames on each
 * side, copies each blendPose into pose, runs Catmull-Rom rotation filter passes per body part,
 * and rebuilds each frame's absolute matrices and positions. The private RemoveJitter then visits
 * every frame. For each chosen bone it finds how many neighbouring frames on each side stay close
 * to the current frame. When both sides have at least three, it writes a Gaussian-weighted average
 * into that frame's positions, scales or rotations array. These passes read pose and matrixCache
 * and write only to those output arrays, so one frame's result never changes the window seen by
 * the next frame.
 */
using System;
using System.Linq;
using telriNor.MotionCapture;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

static class JitterRemover
{
    /// <summary>
    /// Scans only up to the smaller of EndFrame and the last frame index. It reports the first
    /// frame in the region whose blendPose is null, or -1 with true when there is none.
    /// RemoveJitter needs this to hold, because Init clones blendPose for every frame it touches.
    /// </summary>
    public static bool AreFramesComplete(Project project, out int firstMissingFrame)
    {
        int b = project.RegionOfInterest.BeginFrame;
        int e = Math.Min(project.RegionOfInterest.EndFrame, project.Frames.Length - 1);

        for (int i = b; i <= e; i++)
        {
            if (project.Frames[i].blendPose == null)
            {
                firstMissingFrame = i;
                return false;
            }
        }
        firstMissingFrame = -1;
        return true;
    }

    public static void RemoveJitter(MocapContext context)
    {
        context.Scene.ProgressIndicator.SetEnabled(true);
        context.Scene.RepaintAndPresent();

        int b, e;
        Init(context, out b, out e);
        // Builds the per-bone distance thresholds for the position pass before any frames are
        // read.
        float[] jitterMultipliers = CreateBoneMultipiers(context.Character3D, context.Project.Options.JitterRemovalOptions);
        RemoveJitter(context.Project, context.Scene, jitterMultipliers, b, e);

        context.Scene.ProgressIndicator.SetEnabled(false);
        context.Scene.RepaintAndPresent();
    }

    /// <summary>
    /// A zero entry means the bone's position is never smoothed. Head is never set, and each limb
    /// is set only when its option is above zero. For a 0.05 entry the squared threshold is 0.0025,
    /// and the neighbour scan stops once the squared distance reaches 0.005, that is about 0.0707
    /// in model units.
    /// </summary>
    private static float[] CreateBoneMultipiers(Character3D skeleton, JitterRemovalOptions options)
    {
        float[] mult = new float[skeleton.Bones.Count];
        mult[skeleton.Root.Index] = 0.03f;

        mult[skeleton.LowerSpine.Index] = 0.03f;
        mult[skeleton.MiddleSpine.Index] = 0.03f;
        mult[skeleton.Chest.Index] = 0.03f;
        mult[skeleton.Neck.Index] = 0.03f;

        mult[skeleton.LClavicle.Index] = 0.05f;
        mult[skeleton.RClavicle.Index] = 0.05f;

        if (options.LeftArm > 0)
        {
            mult[skeleton.LShoulder.Index] = 0.03f;
            mult[skeleton.LForearm.Index] = 0.03f;
            mult[skeleton.LHand.Index] = 0.05f;
        }
        if (options.RightArm > 0)
        {
            mult[skeleton.RShoulder.Index] = 0.03f;
            mult[skeleton.RForearm.Index] = 0.03f;
            mult[skeleton.RHand.Index] = 0.05f;
        }
        if (options.LeftLeg > 0)
        {
            mult[skeleton.LThigh.Index] = 0.03f;
            mult[skeleton.LShin.Index] = 0.03f;
            mult[skeleton.LFoot.Index] = 0.05f;
            mult[skeleton.LToe.Index] = 0.05f;
        }
        if (options.RightLeg > 0)
        {
            mult[skeleton.RThigh.Index] = 0.03f;
            mult[skeleton.RShin.Index] = 0.03f;
            mult[skeleton.RFoot.Index] = 0.05f;
            mult[skeleton.RToe.Index] = 0.05f;
        }
        return mult;
    }

    private static void Init(MocapContext context, out int b, out int e)
    {
        Project project = context.Project;
        Character3D skeleton = context.Character3D;

        // The backward scan starts at BeginFrame itself, so a null blendPose there leaves b
        // unchanged. With BeginFrame 10, frames 10, 9, 8 and 7 are tried, and a null at 8 stops
        // with b = 9. Each frame that is added has a non-null blendPose.
        b = project.RegionOfInterest.BeginFrame;
        for (int i = project.RegionOfInterest.BeginFrame; i >= project.RegionOfInterest.BeginFrame - 3 && i >= 0; i--)
        {
            if (context.Project.Frames[i].blendPose == null)
            {
                break;
            }
            b = i;
        }

        e = Math.Min(project.RegionOfInterest.EndFrame, project.Frames.Length - 1);
        // When EndFrame lies past the last frame, the loop condition fails at once and e keeps its
        // clamped value.
        for (int i = project.RegionOfInterest.EndFrame; i <= project.RegionOfInterest.EndFrame + 3 && i <= project.Frames.Length - 1; i++)
        {
            if (context.Project.Frames[i].blendPose == null)
            {
                break;
            }
            e = i;
        }

        for (int i = b; i <= e; i++)
        {
            // The extra frames give region frames near the edges enough neighbours to pass the
            // three-frame test below. Without them, frames within three of either end would keep
            // their raw pose.
            context.Project.Frames[i].targetPose = null;
            context.Project.Frames[i].pose = context.Project.Frames[i].blendPose.Clone();
        }

        // An option value of N gives N - 1 filter passes, so 0 or 1 gives none. A new interpolator
        // is made for each pass. This group also covers the clavicles, while the Head group covers
        // the Neck as well.
        for (int i = 0; i < context.Project.Options.JitterRemovalOptions.Torso - 1; i++)
        {
            var smoother = new CatmullRomInterpolator();
            context.FilterRotations(skeleton.Root.Index, smoother, b, e);
            context.FilterRotations(skeleton.LowerSpine.Index, smoother, b, e);
            context.FilterRotations(skeleton.MiddleSpine.Index, smoother, b, e);
            context.FilterRotations(skeleton.Chest.Index, smoother, b, e);
            context.FilterRotations(skeleton.LClavicle.Index, smoother, b, e);
            context.FilterRotations(skeleton.RClavicle.Index, smoother, b, e);
        }
        for (int i = 0; i < context.Project.Options.JitterRemovalOptions.Head - 1; i++)
        {
            var smoother = new CatmullRomInterpolator();
            context.FilterRotations(skeleton.Neck.Index, smoother, b, e);
            context.FilterRotations(skeleton.Head.Index, smoother, b, e);
        }
        for (int i = 0; i < context.Project.Options.JitterRemovalOptions.LeftArm - 1; i++)
        {
            var smoother = new CatmullRomInterpolator();
            context.FilterRotations(skeleton.LShoulder.Index, smoother, b, e);
            context.FilterRotations(skeleton.LForearm.Index, smoother, b, e);
            context.FilterRotations(skeleton.LHand.Index, smoother, b, e);
        }
        for (int i = 0; i < context.Project.Options.JitterRemovalOptions.RightArm - 1; i++)
        {
            var smoother = new CatmullRomInterpolator();
            context.FilterRotations(skeleton.RShoulder.Index, smoother, b, e);
            context.FilterRotations(skeleton.RForearm.Index, smoother, b, e);
            context.FilterRotations(skeleton.RHand.Index, smoother, b, e);
        }
        for (int i = 0; i < context.Project.Options.JitterRemovalOptions.LeftLeg - 1; i++)
        {
            var smoother = new CatmullRomInterpolator();
            context.FilterRotations(skeleton.LThigh.Index, smoother, b, e);
            context.FilterRotations(skeleton.LShin.Index, smoother, b, e);
            context.FilterRotations(skeleton.LFoot.Index, smoother, b, e);
            context.FilterRotations(skeleton.LToe.Index, smoother, b, e);
        }
        for (int i = 0; i < context.Project.Options.JitterRemovalOptions.RightLeg - 1; i++)
        {
            var smoother = new CatmullRomInterpolator();
            context.FilterRotations(skeleton.RThigh.Index, smoother, b, e);
            context.FilterRotations(skeleton.RShin.Index, smoother, b, e);
            context.FilterRotations(skeleton.RFoot.Index, smoother, b, e);
            context.FilterRotations(skeleton.RToe.Index, smoother, b, e);
        }

        // This runs after all filtering, so matrixCache holds the filtered pose. The later pass
        // compares neighbouring frames through matrixCache, so every frame from b to e must be
        // filled first.
        for (int i = b; i <= e; i++)
        {
            // The output arrays are allocated fresh. positions starts as the unsmoothed absolute
            // translation of every bone, and scales and rotations stay null except where a
            // smoothing step writes a value.
            project.Frames[i].positions = new Vector3[skeleton.Bones.Count];
            project.Frames[i].scales = new float?[skeleton.Bones.Count];

            project.Frames[i].matrixCache = skeleton.ToAbsolutePose(project.Frames[i].pose);
            project.Frames[i].rotations = new Quaternion?[skeleton.Bones.Count];
            for (int j = 0; j < skeleton.Bones.Count; j++)
            {
                project.Frames[i].positions[j] = project.Frames[i].matrixCache[j].Translation;
            }
        }
    }

    private static void SetPosition(Project project, int frame, Matrix[] pose, int i)
    {
        project.Frames[frame].positions[i] = pose[i].Translation;
    }

    /// <summary>
    /// Repaint interval for a span split into about 20 steps. Frames 0 to 100 give 5, and any span
    /// shorter than 20 frames gives 1.
    /// </summary>
    private static int GetUpdateFrequency(int first, int last)
    {
        int frequency = (last - first) / 20;
        if (frequency <= 0) frequency = 1;
        return frequency;
    }

    /// <summary>
    /// The joint-angle pass runs for the shoulders and thighs, and the rotation pass runs for the
    /// torso, neck, head and clavicles. Positions are done last, for each bone with a positive
    /// multiplier.
    /// </summary>
    private static void RemoveJitter(Project project, CharacterModel scene, float[] multipliers, int firstFrame, int lastFrame)
    {
        int freq = GetUpdateFrequency(firstFrame, lastFrame);
        for (int frame = firstFrame; frame <= lastFrame; frame++)
        {
            ProcessJtBendingJitter(project, frame, scene.Character3D.RShoulder, firstFrame, lastFrame);
            ProcessJtBendingJitter(project, frame, scene.Character3D.LShoulder, firstFrame, lastFrame);
            ProcessJtBendingJitter(project, frame, scene.Character3D.RThigh, firstFrame, lastFrame);
            ProcessJtBendingJitter(project, frame, scene.Character3D.LThigh, firstFrame, lastFrame);

            ProcessRotationJitter(project, frame, scene.Character3D.Root, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.LowerSpine, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.MiddleSpine, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.Chest, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.Neck, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.Head, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.LClavicle, firstFrame, lastFrame);
            ProcessRotationJitter(project, frame, scene.Character3D.RClavicle, firstFrame, lastFrame);

            for (int i = 0; i < scene.Character3D.Bones.Count; i++)
            {
                if (multipliers[i] > 0)
                {
                    float threshold = multipliers[i] * multipliers[i];
                    Vector3 p = project.Frames[frame].matrixCache[i].Translation;
                    int l = 0;
                    // The for increment is skipped when break runs, so l counts only the
                    // consecutive earlier frames within the threshold. If no frame fails, l is
                    // frame - firstFrame.
                    for (int j = frame - 1; j >= firstFrame; j--, l++)
                    {
                        Vector3 p2 = project.Frames[j].matrixCache[i].Translation;
                        Vector3 d = p - p2;
                        float distance = d.LengthSquared();
                        if (distance >= threshold * 2)
                        {
                            break;
                        }
                    }

                    int ridx = 0;
                    // The bound is j < lastFrame, so lastFrame itself is never counted on the
                    // right side.
                    for (int j = frame + 1; j < lastFrame; j++)
                    {
                        Vector3 p2 = project.Frames[j].matrixCache[i].Translation;
                        Vector3 d = p - p2;
                        float distance = d.LengthSquared();
                        if (distance >= threshold * 2)
                        {
                            break;
                        }
                        ridx++;
                    }

                    if (l >= 3 && ridx >= 3)
                    {
                        Vector3 sum = Vector3.Zero;
                        float sum_weights = 0;
                        // Gaussian weight exp(-(dt/sigma)^2), with sigma = 0.5 / TimePerFrame in
                        // frames. At 30 frames per second, sigma is 15, so a frame 15 away weighs
                        // about 0.37. The centre frame weighs 1, so sum_weights is at least 1.
                        for (int j = frame - l; j <= frame + ridx; j++)
                        {
                            Vector3 x = project.Frames[j].matrixCache[i].Translation;
                            float tt = j - frame;
                            float sigma = (float)(0.5 / project.TimePerFrame.TotalSeconds);
                            tt /= sigma;
                            float weight = (float)Math.Exp(-tt * tt);
                            sum += x * weight;
                            sum_weights += weight;
                        }
                        project.Frames[frame].positions[i] = sum / sum_weights;
                    }
                }
                // This check sits inside the bone loop, so on a matching frame it repaints once
                // for each bone.
                if (frame % freq == 0)
                {
                    scene.RepaintAndPresent();
                }
            }
        }
    }

    /// <summary>
    /// Angle between the bone-to-first-child segment and the child-to-grandchild segment, taken
    /// from the absolute matrices. It needs the bone to have a first child, and that child to have
    /// a first child.
    /// </summary>
    static float ComputeJt(Project project, int frame, Bone3D bone)
    {
        Vector3 p1 = project.Frames[frame].matrixCache[bone.Index].Translation;
        Vector3 p2 = project.Frames[frame].matrixCache[bone.Children[0].Index].Translation;
        Vector3 p3 = project.Frames[frame].matrixCache[bone.Children[0].Children[0].Index].Translation;
        Vector3 v1 = p2 - p1;
        Vector3 v2 = p3 - p2;
        float jt = VectorMath.AngleBetweenDegrees3D(v1, v2);                   
        return jt;
    }

    /// <summary>
    /// Reads the unfiltered blendPose rotation rather than pose. It returns only the twist part of
    /// the bone limit's swing-twist split.
    /// </summary>
    static float ComputeBending(Project project, int frame, Bone3D bone)
    {
        Quaternion rotation = project.Frames[frame].blendPose.Rotations[bone.Index];
        float twist = bone.Limit.GetSwingTwist(rotation).Twist;            
        return twist;
    }

    /// <summary>
    /// The window is made of neighbours whose joint angle stays within 30 of this frame's. Their
    /// twist values are averaged with the same Gaussian weights, and the result is stored in scales
    /// at the bone's index.
    /// </summary>
    static void ProcessJtBendingJitter(Project project, int frame, Bone3D bone, int b, int e)
    {
        float jt = ComputeJt(project, frame, bone);

        int l = 0;
        for (int j = frame - 1; j >= b; j--, l++)
        {
            float ajt = ComputeJt(project, j, bone);
            float dd = Math.Abs(jt - ajt);
            if (dd >= 30)
            {
                break;
            }
        }

        int ridx = 0;
        for (int j = frame + 1; j < e; j++)
        {
            float ajt = ComputeJt(project, j, bone);
            float dd = Math.Abs(jt - ajt);
            if (dd >= 30)
            {
                break;
            }
            ridx++;
        }

        // We received a pass in both directions
        if (l >= 3 && ridx >= 3)
        {
            float sum = 0;
            float sum_weights = 0;
            for (int j = frame - l; j <= frame + ridx; j++)
            {
                float bending = ComputeBending(project, j, bone);
                float tt = j - frame;
                float sigma = (float)(0.5 / project.TimePerFrame.TotalSeconds);
                tt /= sigma;
                float weight = (float)Math.Exp(-tt * tt);
                sum += bending * weight;
                sum_weights += weight;
            }
            project.Frames[frame].scales[bone.Index] = sum / sum_weights;
        }
    }

    static void ProcessRotationJitter(Project project, int frame, Bone3D bone, int b, int e)
    {

        // Seven degrees, in radians, compared against the shortest angle between this frame's
        // filtered pose rotation and each neighbour's.
        float threshold = MathHelper.ToRadians(7);

        int l = 0;
        Quaternion q = project.Frames[frame].pose.Rotations[bone.Index];
        for (int j = frame - 1; j >= b; j--, l++)
        {
            Quaternion q2 = project.Frames[j].pose.Rotations[bone.Index];
            float d = SplineSmoother.GetShortestAngleBetween(q, q2);
            if (d >= threshold)
            {
                break;
            }
        }

        int ridx = 0;
        for (int j = frame + 1; j < e; j++)
        {
            Quaternion q2 = project.Frames[j].pose.Rotations[bone.Index];
            float d = SplineSmoother.GetShortestAngleBetween(q, q2);
            if (d >= threshold)
            {
                break;
            }
            ridx++;
        }

        if (l >= 3 && ridx >= 3)
        {
            // default(Matrix) is all zeros, so the sum starts empty. The rotation matrices are
            // averaged element by element. The weighted mean is usually not a pure rotation, so it
            // is turned back into a quaternion and normalized before storing.
            Matrix sum = default(Matrix);
            float sum_weights = 0;
            for (int j = frame - l; j <= frame + ridx; j++)
            {
                Quaternion q2 = project.Frames[j].pose.Rotations[bone.Index];
                Matrix m = Matrix.CreateFromQuaternion(q2);
                float tt = j - frame;
                float sigma = (float)(0.5 / project.TimePerFrame.TotalSeconds);
                tt /= sigma;
                float weight = (float)Math.Exp(-tt * tt);
                sum += m * weight;
                sum_weights += weight;
            }
            sum = sum / sum_weights;
            Quaternion r = Quaternion.CreateFromRotationMatrix(sum);
            r.Normalize();
            project.Frames[frame].rotations[bone.Index] = r;
        }
    }
}
