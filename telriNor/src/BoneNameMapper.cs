/*
 * Builds a table that pairs each bone of one character with a bone name, and passes it to the
 * BoneMapping base constructor along with both characters. The static builder runs before the base
 * constructor because its result is a constructor argument. For that reason it may only read the
 * two characters passed in.
 */
using System.Collections.Generic;
using telriNor.CharacterAnimation;

public sealed class BoneNameMapper : BoneMapping
{
    public BoneNameMapper(Character3D character, Character3D target)
        : base(character, target, CreateBoneNames(character, target))
    {
    }

    private static Dictionary<Bone3D, string> CreateBoneNames(Character3D character, Character3D target)
    {
        // Dictionary.Add throws if two of these character properties return the same bone object
        // or a null bone, so each one must be a distinct, non-null bone.
        var names = new Dictionary<Bone3D, string>();
        names.Add(character.Root, StringLookup.LoadString(-1634215581));
        // The lower-spine entry is added only when the target has a bone of that name, which
        // BoneIndex shows by returning a non-negative index. Otherwise that bone gets no mapping.
        if (target.BoneIndex(StringLookup.LoadString(-1634207539)) >= 0)
        {
            names.Add(character.LowerSpine, StringLookup.LoadString(-1634207539));
        }
        names.Add(character.MiddleSpine, StringLookup.LoadString(-1634207535));
        names.Add(character.Chest, StringLookup.LoadString(-1634206941));
        names.Add(character.Neck, StringLookup.LoadString(-1634206921));
        names.Add(character.Head, StringLookup.LoadString(-1634206918));
        names.Add(character.LThigh, StringLookup.LoadString(-1634206975));
        names.Add(character.LShin, StringLookup.LoadString(-1634206958));
        names.Add(character.LFoot, StringLookup.LoadString(-1634206874));
        names.Add(character.LToe, StringLookup.LoadString(-1634206870));
        names.Add(character.RThigh, StringLookup.LoadString(-1634206863));
        names.Add(character.RShin, StringLookup.LoadString(-1634206910));
        names.Add(character.RFoot, StringLookup.LoadString(-1634206890));
        names.Add(character.RToe, StringLookup.LoadString(-1634206886));
        names.Add(character.LClavicle, StringLookup.LoadString(-1634206815));
        names.Add(character.LShoulder, StringLookup.LoadString(-1634206797));
        names.Add(character.LForearm, StringLookup.LoadString(-1634206844));
        names.Add(character.LHand, StringLookup.LoadString(-1634206825));
        names.Add(character.RClavicle, StringLookup.LoadString(-1634206821));
        names.Add(character.RShoulder, StringLookup.LoadString(-1634206739));
        names.Add(character.RForearm, StringLookup.LoadString(-1634215575));
        names.Add(character.RHand, StringLookup.LoadString(-1634206722));
        return names;
    }
}
