/*
 * Builds a table that pairs each bone of a pose skeleton with a bone name on a target character.
 * It covers root, spine, neck, head, legs, clavicles, arms and hands, and passes the table to the
 * BoneMapping base class together with a distortion factor.
 */
using telriNor.CharacterAnimation;
using System.Collections.Generic;

public sealed class CharacterBoneMap : BoneMapping
{
  public CharacterBoneMap(Character3D poseFile, Character3D character3D) : base(poseFile, character3D, BuildMapping(poseFile, character3D)) {
    BodyDistortion = 0.7f;
  }

  private static Dictionary<Bone3D, string> BuildMapping(Character3D poseFile, Character3D character3D) {
    Dictionary<Bone3D, string> mapping = new Dictionary<Bone3D, string>();
    // BoneIndex gives a negative value for an absent name, so a character without a "pelvis" bone
    // gets its root mapped to "root" instead.
    if (character3D.BoneIndex("pelvis") >= 0) {
      // Dictionary.Add throws on a null or duplicate key, so construction fails if any two pose
      // bones are the same instance.
      mapping.Add(poseFile.Root, "pelvis");
    }
    else {
      mapping.Add(poseFile.Root, "root");
    }
    mapping.Add(poseFile.LowerSpine, "spine_01");
    mapping.Add(poseFile.Chest, "spine_02");
    mapping.Add(poseFile.Neck, "neck");
    mapping.Add(poseFile.Head, "head");
    mapping.Add(poseFile.LThigh, "thigh_l");
    mapping.Add(poseFile.LShin, "calf_l");
    mapping.Add(poseFile.LFoot, "foot_l");
    mapping.Add(poseFile.LToe, "ball_l");
    mapping.Add(poseFile.RThigh, "thigh_r");
    mapping.Add(poseFile.RShin, "calf_r");
    mapping.Add(poseFile.RFoot, "foot_r");
    mapping.Add(poseFile.RToe, "ball_r");
    mapping.Add(poseFile.LClavicle, "clavicle_l");
    mapping.Add(poseFile.LShoulder, "upperarm_l");
    mapping.Add(poseFile.LForearm, "lowerarm_l");
    mapping.Add(poseFile.LHand, "hand_l");
    mapping.Add(poseFile.RClavicle, "clavicle_r");
    mapping.Add(poseFile.RShoulder, "upperarm_r");
    mapping.Add(poseFile.RForearm, "lowerarm_r");
    mapping.Add(poseFile.RHand, "hand_r");
    return mapping;
  }
}
