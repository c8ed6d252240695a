/*
 * Builds a normalized copy of a character. Extra Z rotations are applied to both clavicles and
 * shoulders in a cloned bind pose. The resulting world-space bone positions become the new bone
 * offsets under an identity-rotation bind pose, and the bones get fixed "ObjectN" names.
 * GetRestBoneNames runs that conversion and pairs each bone of the given character with the new
 * name of the bone at the same index in the copy.
 */
using System;
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

// This class clones a character3D instance and modifies that clone.
// The clavicle and shoulder rotations are folded into the bone offsets,
// the bind pose of the clone gets identity rotations, and the bones
// get new names.
public sealed class CharacterNormalizer : BoneMapping
{
    static Character3D ModifyRestFormulation(Character3D character)
    {
        Character3D result = character.Clone();
        Pose3D fit = result.BindPose.Clone();

        // Both angles are read from the character passed in, not from the copy, and are applied to
        // the copy's bones by index.
        float lclAngle = character.GetPreferedClavicleAngleInRadians(character.LClavicle, 0);
        float rclAngle = character.GetPreferedClavicleAngleInRadians(character.RClavicle, 0);

        fit.Rotations[result.LClavicle.Index] *= Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, lclAngle)
            );

        // On each side the clavicle and shoulder angles add up to a quarter turn. With a left
        // clavicle angle of 0.3, the left shoulder gets -π/2 - 0.3 ≈ -1.871, a total of -π/2; on
        // the right side the total is +π/2.
        fit.Rotations[result.LShoulder.Index] *= Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -MathHelper.PiOver2 - lclAngle)
            );

        fit.Rotations[result.RClavicle.Index] *= Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, rclAngle)
            );

        fit.Rotations[result.RShoulder.Index] *= Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2 - rclAngle)
            );

        // All absolute transforms are taken from the adjusted pose before any offset is rewritten.
        // The loop below therefore reads a fixed snapshot, and changing one bone's offset cannot
        // shift the positions it reads for that bone's children.
        Matrix[] transforms = result.ToAbsolutePose(fit);

        result.Scale = 1.0f;
        result.BindPose.SetRotationsToIdentity();
        for (int i = 0; i < result.Bones.Count; i++)
        {
            Bone3D bone = result.Bones[i];
            if (bone.Parent != null)
            {
                int parent = bone.Parent.Index;
                // Each offset becomes the plain world-space difference between the bone and its
                // parent in the adjusted pose, matching the identity rotations set above and the
                // unit scales set below. Bones without a parent keep their offset.
                bone.DefaultOffset = transforms[i].Translation - transforms[parent].Translation;
            }
            bone.LocalScale = Vector3.One;
            bone.Limit.Orientation = Quaternion.Identity;
        }
        // Element 0 of the transforms supplies the translation for the whole bind pose and,
        // through the clone below, for the current pose.
        result.DefaultBindPoseTranslation = transforms[0].Translation;
        
        // set the translation of the bind pose
        result.BindPose.Translation = result.DefaultBindPoseTranslation;

        // initialize the current pose
        result.CurrentPose = result.BindPose.Clone();
        // Names follow a fixed table, and the hand bones are found by their current names
        // LeftHandBone01-15 and RightHandBone01-15. LeftHandBone14 and LeftHandBone15 get Object65
        // and Object66 rather than continuing the sequence.
        result.Root.Name = "Object0";
        result.LowerSpine.Name = "Object1";
        result.MiddleSpine.Name = "Object2";
        result.Chest.Name = "Object3";
        result.Neck.Name = "Object4";
        result.Head.Name = "Object5";
        result.LThigh.Name = "Object6";
        result.LShin.Name = "Object7";
        result.LFoot.Name = "Object8";
        result.LToe.Name = "Object9";
        result.RThigh.Name = "Object10";
        result.RShin.Name = "Object11";
        result.RFoot.Name = "Object12";
        result.RToe.Name = "Object13";
        result.LClavicle.Name = "Object14";
        result.LShoulder.Name = "Object15";
        result.LForearm.Name = "Object16";
        result.LHand.Name = "Object17";
        result["LeftHandBone01"].Name = "Object18";
        result["LeftHandBone02"].Name = "Object19";
        result["LeftHandBone03"].Name = "Object20";
        result["LeftHandBone04"].Name = "Object21";
        result["LeftHandBone05"].Name = "Object22";
        result["LeftHandBone06"].Name = "Object23";
        result["LeftHandBone07"].Name = "Object24";
        result["LeftHandBone08"].Name = "Object25";
        result["LeftHandBone09"].Name = "Object26";
        result["LeftHandBone10"].Name = "Object27";
        result["LeftHandBone11"].Name = "Object28";
        result["LeftHandBone12"].Name = "Object29";
        result["LeftHandBone13"].Name = "Object30";
        result["LeftHandBone14"].Name = "Object65";
        result["LeftHandBone15"].Name = "Object66";
        result.RClavicle.Name = "Object31";
        result.RShoulder.Name = "Object32";
        result.RForearm.Name = "Object33";
        result.RHand.Name = "Object34";
        result["RightHandBone01"].Name = "Object35";
        result["RightHandBone02"].Name = "Object36";
        result["RightHandBone03"].Name = "Object37";
        result["RightHandBone04"].Name = "Object38";
        result["RightHandBone05"].Name = "Object39";
        result["RightHandBone06"].Name = "Object40";
        result["RightHandBone07"].Name = "Object41";
        result["RightHandBone08"].Name = "Object42";
        result["RightHandBone09"].Name = "Object43";
        result["RightHandBone10"].Name = "Object44";
        result["RightHandBone11"].Name = "Object45";
        result["RightHandBone12"].Name = "Object46";
        result["RightHandBone13"].Name = "Object47";
        result["RightHandBone14"].Name = "Object48";
        result["RightHandBone15"].Name = "Object49";

        return result;
    }

    static Dictionary<Bone3D, string> GetRestBoneNames(Character3D character)
    {
        // Pairing is by index only, so it relies on the normalized copy listing its bones in the
        // same order as the original. Dictionary.Add throws if the same bone appears twice.
        Character3D restCharacter = ModifyRestFormulation(character);
        Dictionary<Bone3D, string> boneNames = new Dictionary<Bone3D, string>();
        for (var i = 0; i < character.Bones.Count; i++)
        {
            boneNames.Add(character.Bones[i], restCharacter.Bones[i].Name);
        }
        return boneNames;
    }
}
