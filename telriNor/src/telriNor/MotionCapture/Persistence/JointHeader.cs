/*
 * Serializable per-joint record tying a joint to its parent by name, with default, extra and final
 * offsets, local scale, T-pose rotation, a morph vector and a flag; every field is public and
 * stored by the runtime serializer.
 */
using System;

using Microsoft.Xna.Framework;

namespace telriNor.MotionCapture.Persistence
{
  [Serializable]
  public class JointHeader
  {
    public string Name;
    public string ParentName;
    public Vector3 DefaultOffset;

    public Vector3 LocalScale;

    public Vector3 ExtraOffset;
    public Vector3 Offset;
    public Quaternion RotationInTPose;
    public Vector3 Morph;

    public bool IsSerializable;
  }
}
