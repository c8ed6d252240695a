/*
 * Presents a project's frames as a pose sequence, index for index, with the project's frame count
 * as its length.
 */
using telriNor.CharacterAnimation;

namespace telriNor.MotionCapture
{
    /// <summary>
    /// The project's frames seen as a sequence of poses.
    /// </summary>
    internal class ProjectPoseStore : IPoseSequence
    {
        /// <summary>
        /// Must be set before any call, because every member reads through it.
        /// </summary>
        public Project Project;

        public Pose3D GetPose(int index)
        {
            return this.Project.Frames[index].pose;
        }

        public int GetCount()
        {
            return this.Project.FramesCount;
        }

        public Pose3D[] GetPoses()
        {
            // A new array is made on each call and filled in frame order.
            var poses = new Pose3D[GetCount()];
            for (int i = 0; i < poses.Length; i++)
            {
                poses[i] = GetPose(i);
            }
            return poses;
        }
    }
}
