/*
 * Serializable prop record holding a model path and a handle offset and rotation.
 */
using Microsoft.Xna.Framework;

namespace telriNor.MotionCapture.Persistence
{
    [System.Serializable]
    public class PropHeader
    {
        public string ModelRelativePath;
        public Vector3 HandleOffset;
        public Quaternion HandleRotation;
        /// <summary>
        /// Marked non-serialized, so after binary deserialization PropFrames is null until it is
        /// assigned again.
        /// </summary>
        [System.NonSerialized]
        public PropFrame[] PropFrames;
    }
}
