/*
 * Builds a bone mapping from a character to a prepared copy of itself. CreateRestPose clones the
 * character and clears every bind-pose rotation while each bone keeps its bind-pose world
 * position. It also resets scale, limit orientation and local scale, and renames bones through
 * ApplyBoneNames. CreateBoneNameMap pairs each original bone with the renamed bone at the same
 * index. Both helpers run for the base constructor, so the rest copy is built twice.
 */
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

/// <summary>
/// Maps a character onto a copy of itself in a neutral rest pose with standard bone names.
/// </summary>
public class RestPoseCharacter : BoneMapping
{
    public RestPoseCharacter(Character3D character)
        : base(character, CreateRestPose(character), CreateBoneNameMap(character))
    {
        NeedsAlignment = false;
    }

    private static Character3D CreateRestPose(Character3D character)
    {
        Character3D restPose = character.Clone();
        // Absolute bind-pose transforms are captured before rotations are cleared, because the
        // offsets below are rebuilt from these world positions.
        Matrix[] absolutePose = restPose.ToAbsolutePose(restPose.BindPose);

        restPose.Scale = 1f;
        restPose.BindPose.SetRotationsToIdentity();

        for (int i = 0; i < restPose.Bones.Count; i++)
        {
            Bone3D bone = restPose.Bones[i];
            if (bone.Parent != null)
            {
                int parentIndex = bone.Parent.Index;
                // With identity rotations a child's offset is just the world-space difference to
                // its parent, so the bone stays where it was. For example, a parent at (0,1,0) and
                // a child at (0,1.5,0.2) give an offset of (0,0.5,0.2). Bones without a parent
                // keep their DefaultOffset.
                bone.DefaultOffset = absolutePose[i].Translation - absolutePose[parentIndex].Translation;
            }

            bone.Limit.Orientation = Quaternion.Identity;
            bone.LocalScale = Vector3.One;
        }

        // The absolute translation of bone index 0 becomes the bind-pose translation, anchoring
        // the chain at that bone's original world position.
        restPose.DefaultBindPoseTranslation = absolutePose[0].Translation;
        restPose.BindPose.Translation = restPose.DefaultBindPoseTranslation;
        // The current pose starts from the finished bind pose, after its translation is set, so it
        // carries the identity rotations and the new root position.
        restPose.CurrentPose = restPose.BindPose.Clone();

        ApplyBoneNames(restPose);
        return restPose;
    }

    /// <summary>
    /// Renames bones in place with names from StringLookup. It goes first through the character's
    /// named bone properties, then through its string indexer. It is public, so other characters
    /// can be given the same names.
    /// </summary>
    public static void ApplyBoneNames(Character3D character)
    {
        character.Root.Name = StringLookup.LoadString(-1634208592);
        character.LowerSpine.Name = StringLookup.LoadString(-1634205877);
        character.MiddleSpine.Name = StringLookup.LoadString(-1634205857);
        character.Chest.Name = StringLookup.LoadString(-1634205792);
        character.Neck.Name = StringLookup.LoadString(-1634217244);
        character.Head.Name = StringLookup.LoadString(-1634217237);

        character.LThigh.Name = StringLookup.LoadString(-1634209934);
        character.LShin.Name = StringLookup.LoadString(-1634205771);
        character.LFoot.Name = StringLookup.LoadString(-1634205817);
        character.LToe.Name = StringLookup.LoadString(-1634205802);

        character.RThigh.Name = StringLookup.LoadString(-1634205724);
        character.RShin.Name = StringLookup.LoadString(-1634205707);
        character.RFoot.Name = StringLookup.LoadString(-1634205756);
        character.RToe.Name = StringLookup.LoadString(-1634205740);

        character.LClavicle.Name = StringLookup.LoadString(-1634207904);
        character.LShoulder.Name = StringLookup.LoadString(-1634206173);
        character.LForearm.Name = StringLookup.LoadString(-1634206155);
        character.LHand.Name = StringLookup.LoadString(-1634206205);

        // Each indexer line finds a bone by a looked-up key against the names current at that
        // moment, after the property renames above have run.
        character[StringLookup.LoadString(-1634207905)].Name = StringLookup.LoadString(-1634206190);
        character[StringLookup.LoadString(-1634207812)].Name = StringLookup.LoadString(-1634206097);
        character[StringLookup.LoadString(-1634207845)].Name = StringLookup.LoadString(-1634206088);
        character[StringLookup.LoadString(-1634207802)].Name = StringLookup.LoadString(-1634206123);
        character[StringLookup.LoadString(-1634208217)].Name = StringLookup.LoadString(-1634206034);
        character[StringLookup.LoadString(-1634208254)].Name = StringLookup.LoadString(-1634206021);
        character[StringLookup.LoadString(-1634208159)].Name = StringLookup.LoadString(-1634206060);
        character[StringLookup.LoadString(-1634208178)].Name = StringLookup.LoadString(-1634205970);
        character[StringLookup.LoadString(-1634208083)].Name = StringLookup.LoadString(-1634205960);
        character[StringLookup.LoadString(-1634208120)].Name = StringLookup.LoadString(-1634205998);
        character[StringLookup.LoadString(-1634208023)].Name = StringLookup.LoadString(-1634207442);
        character[StringLookup.LoadString(-1634208044)].Name = StringLookup.LoadString(-1634207430);
        character[StringLookup.LoadString(-1634209485)].Name = StringLookup.LoadString(-1634207466);
        character[StringLookup.LoadString(-1634209520)].Name = StringLookup.LoadString(-1634207389);
        character[StringLookup.LoadString(-1634209409)].Name = StringLookup.LoadString(-1634207364);

        character.RClavicle.Name = StringLookup.LoadString(-1634209368);
        character.RShoulder.Name = StringLookup.LoadString(-1634207415);
        character.RForearm.Name = StringLookup.LoadString(-1634207400);
        character.RHand.Name = StringLookup.LoadString(-1634207305);

        character[StringLookup.LoadString(-1634209310)].Name = StringLookup.LoadString(-1634207353);
        character[StringLookup.LoadString(-1634209344)].Name = StringLookup.LoadString(-1634207343);
        character[StringLookup.LoadString(-1634209748)].Name = StringLookup.LoadString(-1634207253);
        character[StringLookup.LoadString(-1634209784)].Name = StringLookup.LoadString(-1634207291);
        character[StringLookup.LoadString(-1634209674)].Name = StringLookup.LoadString(-1634207265);
        character[StringLookup.LoadString(-1634209710)].Name = StringLookup.LoadString(-1634207703);
        character[StringLookup.LoadString(-1634209602)].Name = StringLookup.LoadString(-1634207741);
        character[StringLookup.LoadString(-1634209636)].Name = StringLookup.LoadString(-1634207718);
        character[StringLookup.LoadString(-1634209544)].Name = StringLookup.LoadString(-1634207627);
        character[StringLookup.LoadString(-1634208988)].Name = StringLookup.LoadString(-1634207668);
        character[StringLookup.LoadString(-1634209022)].Name = StringLookup.LoadString(-1634207655);
        character[StringLookup.LoadString(-1634208914)].Name = StringLookup.LoadString(-1634207566);
        character[StringLookup.LoadString(-1634208950)].Name = StringLookup.LoadString(-1634207601);
        character[StringLookup.LoadString(-1634208856)].Name = StringLookup.LoadString(-1634207591);
        character[StringLookup.LoadString(-1634208876)].Name = StringLookup.LoadString(-1634207501);
    }

    /// <summary>
    /// Builds a fresh rest copy only to read its names, then keys each original bone to the name at
    /// the same index. This depends on the clone keeping the bone count and order of the original
    /// character.
    /// </summary>
    private static Dictionary<Bone3D, string> CreateBoneNameMap(Character3D character)
    {
        Character3D restPose = CreateRestPose(character);
        Dictionary<Bone3D, string> boneNames = new Dictionary<Bone3D, string>();
        for (int i = 0; i < character.Bones.Count; i++)
            boneNames.Add(character.Bones[i], restPose.Bones[i].Name);
        return boneNames;
    }
}
