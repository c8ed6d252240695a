/*
 * Holds one motion-capture frame: 3D poses, cameras, lighting, 2D marker positions and flags. It
 * also holds NonSerialized runtime values, which come back as null or false after binary
 * deserialization. Clone returns a copy whose poses, cameras, lighting, appearance and arrays are
 * copied rather than shared with the original.
 */
using System;
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;

namespace telriNor.MotionCapture
{
    [Serializable]
    public class LightingConfiguration
    {
        public Vector3 Position;
        public float ShadowIntencity;

        /// <summary>
        /// Both fields are value types, so the memberwise copy is fully independent.
        /// </summary>
        public LightingConfiguration Clone()
        {
            return MemberwiseClone() as LightingConfiguration;
        }
    }

    [Serializable]
    public class MocapFrame
    {
        /// <summary>
        /// OptionalField lets data serialized without Scale still load; Scale then stays at its
        /// default value of 1.
        /// </summary>
        [System.Runtime.Serialization.OptionalField]
        public float Scale = 1.0f;

        /// <summary>
        /// Deserialization does not run field initializers, so this callback gives Scale its
        /// default when the stored data lacks it. It runs before stored data is applied.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
            Scale = 1.0f;
        }

        public Pose3D Pose3D;

        public Pose3D CoarsePose3D;
        [NonSerialized]
        public Pose3D ImportedPose3D;

        [NonSerialized]
        public Matrix[] AbsoluteTransforms;

        [NonSerialized]
        public ActorAppearance Appearance;

        public LightingConfiguration Lighting;
        public List<Camera> Camera;

        public Vector2[] MarkerPositions2D;

        public bool Inlier;

        public Vector3 MarkerPosition3D;

        public bool IsGroundPlane;

        [NonSerialized]
        public bool IsHighlighted;

        [NonSerialized]
        public Vector3[] TrajectoryTargets;

        public MocapFrame Clone()
        {
            // Shallow copy first; the steps below replace reference fields that must not be
            // shared. ImportedPose3D and TrajectoryTargets are not replaced and still refer to the
            // original's objects.
            MocapFrame mocapFrame = (MocapFrame)MemberwiseClone();

            if (Appearance != null)
                mocapFrame.Appearance = Appearance.Clone();

            if (Camera != null)
            {
                mocapFrame.Camera = new List<Camera>();
                foreach (telriNor.SceneGraph.Camera camera in Camera)
                {
                    mocapFrame.Camera.Add(camera.Clone());
                }
            }
            if (Lighting != null)
                mocapFrame.Lighting = Lighting.Clone();

            if (Pose3D != null)
                mocapFrame.Pose3D = Pose3D.Clone();

            if (CoarsePose3D != null)
                mocapFrame.CoarsePose3D = CoarsePose3D.Clone();

            if (AbsoluteTransforms != null)
            {
                // Matrix is a struct, so Array.Copy into a new array copies the values themselves.
                mocapFrame.AbsoluteTransforms = 
                new Matrix[AbsoluteTransforms.Length];
                Array.Copy(AbsoluteTransforms, 
                  mocapFrame.AbsoluteTransforms,
                  AbsoluteTransforms.Length);
            }

            if (MarkerPositions2D != null)
            {
                mocapFrame.MarkerPositions2D = 
                  new Vector2[MarkerPositions2D.Length];
                Array.Copy(MarkerPositions2D, 
                  mocapFrame.MarkerPositions2D, 
                  MarkerPositions2D.Length);
            }
            return mocapFrame;
        }
    }
}
