/*
 * Stores a character pose as one root translation plus one rotation quaternion per bone, and
 * supplies the arithmetic used to compare, difference, accumulate and blend such poses. Diff and
 * Add undo each other per bone: Diff stores to * Inverse(from) and Add multiplies that delta onto
 * a base, so Add(from, Diff(from, to)) gives back to, up to normalization. The array helpers size
 * their result from the first argument and index the second with it, so paired poses are expected
 * to have equal bone counts.
 */
using System;
using Microsoft.Xna.Framework;
using telriNor.EulerAngles;

namespace telriNor.CharacterAnimation
{
    public class Pose3D
    {
        public Vector3 Translation;
        /// <summary>
        /// Entry 0 is the root bone, the only entry that ToString and Transform read or change.
        /// </summary>
        public Quaternion[] Rotations;

        /// <summary>
        /// New entries are default quaternions with all components zero, not identity, so call
        /// SetRotationsToIdentity before using a fresh pose as a rest pose.
        /// </summary>
        public Pose3D(int bonesCount)
        {
            Rotations = new Quaternion[bonesCount];
        }

        public override string ToString()
        {
			if (Rotations.Length > 0) {
				EulerAngles123 euler = new EulerAngles123(Rotations[0]);
				return "[T:" + Translation + "]" + euler;
			}
			return "[T:" + Translation + "]";
        }

        public Pose3D Clone()
        {
            Pose3D pose3D = new Pose3D(Rotations.Length);
            pose3D.Translation = Translation;
            // Quaternion is a value type, so the clone's rotations do not change when the source
            // array does.
            Array.Copy(Rotations, pose3D.Rotations, Rotations.Length);
            return pose3D;
        }

        public void SetRotationsToIdentity()
        {
            for (int i = 0; i < Rotations.Length; i++) {
                Rotations[i] = Quaternion.Identity;
            }
        }

        /// <summary>
        /// Poses match when the root translations differ by at most 1e-6 and every bone rotation
        /// agrees within the same tolerance.
        /// </summary>
        public static bool IsSamePose(Pose3D pose1, Pose3D pose2)
        {
            float thresholdSquare = 1e-6f;
            //compare root translation
            float t1 = (pose1.Translation - pose2.Translation).Length();
            if (t1 > thresholdSquare) return false;

            return IsSamePoseExcludingTranslation(pose1, pose2);
        }

        public static bool IsSamePoseExcludingTranslation(Pose3D pose1, Pose3D pose2)
        {
            if (pose1.Rotations.Length != pose2.Rotations.Length) 
                return false;

            float thresholdSquare = 1e-6f;
            for (int i = 0; i < pose1.Rotations.Length; i++) {
                float delta = SplineSmoother.GetShortestAngleBetween(pose1.Rotations[i], pose2.Rotations[i]);
                if (delta > thresholdSquare) 
                    return false;
            }

            return true;
        }

        public static Pose3D Diff(Pose3D from, Pose3D to)
        {
            return new Pose3D(from.Rotations.Length) {
                Translation = to.Translation - from.Translation,
                Rotations = Diff(from.Rotations, to.Rotations)
            };
        }

        public static Quaternion[] Diff(Quaternion[] from, Quaternion[] to)
        {
            Quaternion[] delta = new Quaternion[from.Length];
            for (int i = 0; i < delta.Length; i++) {
                // The delta goes on the left of from because (to * from⁻¹) * from = to, which is
                // the order Add relies on.
                delta[i] = to[i] * Quaternion.Inverse(from[i]);
                delta[i].Normalize();
            }
            return delta;
        }

        public static Pose3D Add(Pose3D pose1, Pose3D delta)
        {
            return new Pose3D(pose1.Rotations.Length)
            {
                Translation = pose1.Translation + delta.Translation,
                Rotations = Add(pose1.Rotations, delta.Rotations)
            };
        }

        public static Quaternion[] Add(Quaternion[] pose1, Quaternion[] delta)
        {
            Quaternion[] sum = new Quaternion[pose1.Length];
            for (int i = 0; i < sum.Length; i++) {
                // This mirrors Diff's order; swapping the operands would not rebuild the target
                // for rotations that do not commute.
                sum[i] = delta[i] * pose1[i];
                sum[i].Normalize();
            }
            return sum;
        }

        public static Pose3D Slerp(Pose3D pose1, Pose3D pose2, float amount)
        {
            Pose3D result = new Pose3D(pose1.Rotations.Length);
            // An amount of 0 yields pose1 and 1 yields pose2; translation blends linearly and each
            // bone rotation spherically.
            result.Translation = Vector3.Lerp(pose1.Translation,pose2.Translation, amount);
            for (int i = 0; i < result.Rotations.Length; i++) {
                result.Rotations[i] = Quaternion.Slerp(pose1.Rotations[i], pose2.Rotations[i], amount);
                result.Rotations[i].Normalize();
            }

            return result;
        }

        /// <summary>
        /// The whole matrix applies to the root translation, while q is pre-multiplied onto the
        /// root rotation only. A pose with no bones throws here.
        /// </summary>
        public void Transform(Matrix transform, Quaternion q)
        {
            Translation = Vector3.Transform(Translation, transform);
            
            Rotations[0] = q * Rotations[0];
        }
    }
}
