/*
 * Scrambles and restores the frame poses of trial projects in place. ReverseTrial reverses the
 * frame order and shifts each frame by its new index. ReverseTrialShifted unshifts each frame by
 * its current index and then reverses the order back. Both also reverse the video path's
 * characters and negate TimePerFrame, and each of those steps undoes itself when applied twice.
 */
using telriNor.MotionCapture;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class ProjectReversal
{
    public static void ReverseTrial(this telriNor.MotionCapture.Project a)
    {
        // Only V1_0Trial projects are accepted; anything else throws NotSupportedException before
        // any data changes.
        if (a.ProjectHeader.Kind != ProjectKind.V1_0Trial)
        {
            throw new NotSupportedException(StringLookup.LoadString(-1634225542));
        }
        if (a.Frames != null)
        {
            // Frames are reversed first, so ShiftFrame receives each frame's index in the new
            // order.
            a.Frames = a.Frames.Reverse().ToArray();
            for (int i = 0; i < a.Frames.Length; i++)
            {
                ShiftFrame(a.Frames[i], i);
            }
        }
        a.VideoFilePath = ReverseString(a.VideoFilePath);
        a.TimePerFrame = -a.TimePerFrame;
    }
    public static void ReverseTrialShifted(this telriNor.MotionCapture.Project a)
    {
        if (a.ProjectHeader.Kind != ProjectKind.V1_0Trial)
        {
            throw new NotSupportedException(StringLookup.LoadString(-1634225542));
        }
        if (a.Frames != null)
        {
            // Unshifting uses each frame's current index before the order is reversed, the mirror
            // of ReverseTrial.
            for (int i = 0; i < a.Frames.Length; i++)
            {
                UnshiftFrame(a.Frames[i], i);
            }
            a.Frames = a.Frames.Reverse().ToArray();
        }
        a.VideoFilePath = ReverseString(a.VideoFilePath);
        a.TimePerFrame = -a.TimePerFrame;
    }
    public static void ShiftFrame(this AnimationFrame a, int i)
    {
        // Each pose gets its own offset from the frame index; for frame 2 they are 6241, 437 and
        // 157.
        a.blendPose.ShiftPose(i * 2 + 6237);
        a.pose.ShiftPose(i * 3 + 431);
        a.targetPose.ShiftPose(i * 4 + 149);
        // On every 17th frame, counting from frame 0, the blend pose and main pose trade rotation
        // arrays after shifting; UnshiftFrame trades them back before unshifting.
        if (i % 17 == 0 && a.blendPose != null && a.pose != null)
        {
            Microsoft.Xna.Framework.Quaternion[] q = a.blendPose.Rotations;
            a.blendPose.Rotations = a.pose.Rotations;
            a.pose.Rotations = q;
        }
    }
    public static void UnshiftFrame(this AnimationFrame a, int i)
    {
        if (i % 17 == 0 && a.blendPose != null && a.pose != null)
        {
            Microsoft.Xna.Framework.Quaternion[] q = a.blendPose.Rotations;
            a.blendPose.Rotations = a.pose.Rotations;
            a.pose.Rotations = q;
        }
        a.blendPose.UnshiftPose(i * 2 + 6237);
        a.pose.UnshiftPose(i * 3 + 431);
        a.targetPose.UnshiftPose(i * 4 + 149);
    }
    public static void ShiftPose(this telriNor.CharacterAnimation.Pose3D a, int dx)
    {
        if (a != null)
        {
            a.Translation.X -= dx;
            a.Translation.Z += dx;
            if (!(a.Rotations == null || a.Rotations.Length == 0))
            {
                for (int i = 0; i < a.Rotations.Length; i++)
                {
                    ScrambleRotation(ref a.Rotations[i], dx, i);
                }
                // idx picks the rotation whose X, Y and Z are exchanged with translation Y, Z and
                // X.
                int idx = dx % a.Rotations.Length;
                Swap(ref a.Rotations[idx].X, ref a.Translation.Y);
                Swap(ref a.Rotations[idx].Y, ref a.Translation.Z);
                Swap(ref a.Rotations[idx].Z, ref a.Translation.X);
                int prevIdx = idx;
                int nextIdx = idx;
                // Moves prevIdx down and nextIdx up with wraparound, swapping components and then
                // whole quaternions at each pair, until a cursor returns to idx or the two cursors
                // meet. With five rotations and idx 0 the pairs are (4,1), (3,2), (2,3) and (1,4);
                // with four, only (3,1) is handled.
                while (true)
                {
                    prevIdx--; nextIdx++;
                    if (prevIdx < 0) prevIdx = a.Rotations.Length - 1;
                    if (nextIdx >= a.Rotations.Length) nextIdx = 0;
                    if (prevIdx == idx || nextIdx == idx) break;
                    if (prevIdx == nextIdx) return;
                    Swap(ref a.Rotations[prevIdx].X, ref a.Rotations[prevIdx].W);
                    Swap(ref a.Rotations[nextIdx].Y, ref a.Rotations[nextIdx].W);
                    Swap(ref a.Rotations[prevIdx], ref a.Rotations[nextIdx]);
                }
            }
        }
    }
    private static void ScrambleRotation(ref Microsoft.Xna.Framework.Quaternion q, int dx, int i)
    {
        // The parity of dx + i picks the rewrite. Even negates X and Z, adds dx to Y and subtracts
        // i from W; odd subtracts dx from X, negates Y and W and adds i to Z.
        if ((dx + i) % 2 == 0)
        {
            q.X = -q.X;
            q.Y += dx;
            q.Z = -q.Z;
            q.W -= i;
        }
        else
        {
            q.X -= dx;
            q.Y = -q.Y;
            q.Z += i;
            q.W = -q.W;
        }
    }
    public static void UnshiftPose(this telriNor.CharacterAnimation.Pose3D a, int dx)
    {
        if (a != null)
        {
            if (!(a.Rotations == null || a.Rotations.Length == 0))
            {
                // Walks the same pairs from the same idx as ShiftPose, but in each pair swaps
                // whole quaternions before swapping components. When the cursors meet it breaks
                // rather than returns, so the translation exchange and unscramble still run.
                int idx = dx % a.Rotations.Length;
                int prevIdx = idx;
                int nextIdx = idx;
                while (true)
                {
                    prevIdx--; nextIdx++;
                    if (prevIdx < 0) prevIdx = a.Rotations.Length - 1;
                    if (nextIdx >= a.Rotations.Length) nextIdx = 0;
                    if (prevIdx == idx || nextIdx == idx || prevIdx == nextIdx) break;
                    Swap(ref a.Rotations[prevIdx], ref a.Rotations[nextIdx]);
                    Swap(ref a.Rotations[nextIdx].Y, ref a.Rotations[nextIdx].W);
                    Swap(ref a.Rotations[prevIdx].X, ref a.Rotations[prevIdx].W);
                }
                Swap(ref a.Rotations[idx].X, ref a.Translation.Y);
                Swap(ref a.Rotations[idx].Y, ref a.Translation.Z);
                Swap(ref a.Rotations[idx].Z, ref a.Translation.X);
                for (int i = 0; i < a.Rotations.Length; i++)
                {
                    UnscrambleRotation(ref a.Rotations[i], dx, i);
                }
            }
            a.Translation.X += dx;
            a.Translation.Z -= dx;
        }
    }
    private static void UnscrambleRotation(ref Microsoft.Xna.Framework.Quaternion q, int dx, int i)
    {
        // Uses the same parity test as ScrambleRotation, so each quaternion takes the branch it
        // was scrambled with, with each change undone.
        if ((dx + i) % 2 == 0)
        {
            q.X = -q.X;
            q.Y -= dx;
            q.Z = -q.Z;
            q.W += i;
        }
        else
        {
            q.X += dx;
            q.Y = -q.Y;
            q.Z -= i;
            q.W = -q.W;
        }
    }
    private static void Swap<T>(ref T a, ref T b) where T : struct
    {
        T c = a;
        a = b;
        b = c;
    }
    private static string ReverseString(this string a)
    {
        if (a == null)
        {
            return null;
        }
        else
        {
            return new string(((IEnumerable<char>)a.ToCharArray()).Reverse().ToArray());
        }
    }
}
