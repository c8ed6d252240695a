/*
 * Scores buffered poses by how far the thigh bones, and the shoulder bones when useShoulders is
 * set, are twisted, weighted by how straight each limb is in the current frame. Setting the
 * current frame clears and recomputes a per-bone straightness weight. ComputeCollisions then adds
 * each pose's weighted, squared twist to the result array. Weights start at zero, so poses add
 * nothing until SetCurrentFrame has run.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;


public sealed class TwistEnergyCalculator : EnergyFunctionBase
{
  CharacterModel Character;
  Character3D Character3D;
  public bool useShoulders;

  /// <summary>
  /// One weight per bone index, from 0 to 1; only the four limb bones are ever set, so all others
  /// stay 0.
  /// </summary>
  float[] Stretches;
  Texture2D[] mTextures;
  Texture2D[] mBackTextures;
  float PI45 = MathHelper.ToRadians(20);

  public TwistEnergyCalculator(CharacterModel character)
  {
    Character = character;
    Character3D = character.Character3D;
    Stretches = new float[character.Character3D.Bones.Count];

  }

  public override Texture2D[] GetRenderTargets()
  {
    return mTextures;
  }

  public override void SetRenderTargets(Texture2D[] value)
  {
    mTextures = value;
  }

  public override Texture2D[] GetBackTargets()
  {
    return mBackTextures;
  }

  public override void SetBackTargets(Texture2D[] value)
  {
    mBackTextures = value;
  }


  public override Texture2D GetOutputTexture()
  {
    return null;
  }

  /// <summary>
  /// Recomputing here keeps the weights in step with the frame that ComputeCollisions later scores
  /// against.
  /// </summary>
  public override void SetCurrentFrame(AnimationFrame value)
  {
    base.SetCurrentFrame(value);
    Update();
  }

  AnimationFrame Frame
  {
    get
    {
      return GetCurrentFrame();
    }
  }

  void Update()
  {
    #region Update Stretches

    Array.Clear(Stretches, 0, Stretches.Length);

    if (Frame == null) return;

    if (Frame.pose != null)
    {
      UpdateStretch(Character.Character3D.LShoulder);
      UpdateStretch(Character.Character3D.RShoulder);
      UpdateStretch(Character.Character3D.LThigh);
      UpdateStretch(Character.Character3D.RThigh);
    }
    #endregion


  }

  void UpdateStretch(Bone3D bone)
  {
    Vector3 myDir = bone.Limit.BoneDirection;
    Vector3 childDir =
      Vector3.Transform(bone.Children[0].Limit.BoneDirection,
      Frame.pose.Rotations[bone.Children[0].Index]);
    // The angle between the bone and its first child's direction, with the child's direction
    // rotated by the frame's pose, measures how bent the joint is.
    float angle = Math.Abs(VectorMath.AngleBetweenDegrees3D(myDir, childDir));

    // Weights are in degrees; below 10 the child counts as fully
    // straight (1), from 10 to 30 the weight rises linearly, e.g. angle 20 gives (20-10)/20 = 0.5,
    // and 30 or more gives 0.
    float tolerate = 10f;
    float full = 30f;
    if (angle < tolerate) 
    {
      Stretches[bone.Index] = 1.0f;
    }
    else if (angle > tolerate && angle < full)
    {
      Stretches[bone.Index] = (angle - tolerate) / (full - tolerate);
    }
    else 
    {
      Stretches[bone.Index] = 0;
    }

  }
  public override void ComputeCollisions(AnimationFrame[] buffer, double[] result)
  {
    // Adds to the existing entries rather than overwriting them, so result must hold at least
    // buffer.Length values.
    for (int i = 0; i < buffer.Length; i++)       
    {
      result[i] += GetStretchAmount(buffer[i].pose);
    }
    // Discard runs over the whole result array once all poses have been added.
    EnergyFunctionBase.Discard(result);
  }

  double GetStretchAmount(Pose3D pose)
  {
    double result = 0;

    // A null pose falls back to the character's current pose.
    if (pose == null) pose = Character3D.CurrentPose;

    if(useShoulders)
    {
      result += 0.1 * AccumulateStretches(pose, Character3D.LShoulder);
      result += 0.1 * AccumulateStretches(pose, Character3D.RShoulder);
    }

    result += 2.0f * AccumulateStretches(pose, Character3D.LThigh);
    result += 2.0f * AccumulateStretches(pose, Character3D.RThigh);
    result *= 1.0f * AverageDistance;


    return result;
  }

  double AccumulateStretches(Pose3D pose, Bone3D bone)
  {
    double result = 0.0f;
    // A bone with weight 0 skips the twist lookup and contributes 0.
    if (Stretches[bone.Index] > 0)
    {
      float twist = bone.Limit.GetTwist(pose.Rotations[bone.Index]);
      float directionFactor = 1;
      if (IsInRightDirection(bone, twist))
        directionFactor = 10f;

      float amount = Math.Abs(twist);
      result = amount * Stretches[bone.Index];

      //tweak so big twist will be more visible
      result /= MathHelper.PiOver4;
      result *= result;
      result *= directionFactor;

    }
    return result;
  }

  /// <summary>
  /// The favoured direction is negative twist for the right thigh and positive for the left; every
  /// other bone and sign gets factor 1.
  /// </summary>
  bool IsInRightDirection(Bone3D bone, float twist)
  {
    if (bone == Character3D.RThigh && twist < 0)
      return true;
    if (bone == Character3D.LThigh && twist > 0)
      return true;
    return false;
  }
}
