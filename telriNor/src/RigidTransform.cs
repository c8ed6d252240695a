/*
 * Mutable position and quaternion rotation; as a class, instances are shared by reference.
 */
using Microsoft.Xna.Framework;

public sealed class RigidTransform
{
  public Vector3 Position;
  public Quaternion Rotation;
}
