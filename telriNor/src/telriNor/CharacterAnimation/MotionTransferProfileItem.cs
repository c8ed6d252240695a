/*
 * Holds one bone mapping: a source bone name, a target bone index that starts at -1, and an array
 * of target bone names that starts null.
 */
namespace telriNor.CharacterAnimation
{
    public class MotionTransferProfileItem
    {
        public string SourceBone { get { return sourceBone; } set { sourceBone = value; } }
        public int TargetBoneIndex { get { return targetBoneIndex; } set { targetBoneIndex = value; } }
        public string[] TargetBones { get { return targetBones; } set { targetBones = value; } }
        private string sourceBone = "";
        private int targetBoneIndex=-1;
        private string[] targetBones = null;
    }
}
