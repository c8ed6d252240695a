/*
 * Read access to a sequence of Pose3D values: by index, by count, or as a whole array.
 */
using telriNor.CharacterAnimation;

[System.Reflection.DefaultMember("Item")]
public interface IPoseSequence
{
  Pose3D GetPose(int index);
  int GetCount();
  Pose3D[] GetPoses();
}
