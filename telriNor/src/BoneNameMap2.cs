/// <summary>
/// Builds a bone mapping that pairs each reference bone that is not an end site with the name its
/// counterpart receives when RestPoseCharacter.ApplyBoneNames renames a clone of the reference
/// character; the mapping starts enabled.
/// </summary>
public sealed class BoneNameMap2 : BoneMapping
{
	public BoneNameMap2(telriNor.CharacterAnimation.Character3D referenceCharacter, telriNor.CharacterAnimation.Character3D targetCharacter)
		: base(referenceCharacter, targetCharacter, getSortedPairs(referenceCharacter, targetCharacter))
	{
		Enabled = true;
	}

	private static System.Collections.Generic.Dictionary<telriNor.CharacterAnimation.Bone3D, string> getSortedPairs(telriNor.CharacterAnimation.Character3D refChar, telriNor.CharacterAnimation.Character3D newChar)
	{
		System.Collections.Generic.Dictionary<telriNor.CharacterAnimation.Bone3D, string> result = new System.Collections.Generic.Dictionary<telriNor.CharacterAnimation.Bone3D, string>();
		// Renaming a clone leaves refChar's own names untouched, and the loop below assumes the
		// clone keeps the same bone order, so index i names the same bone in both.
		var tempCopy = refChar.Clone();
		RestPoseCharacter.ApplyBoneNames(tempCopy);

		for (int i = 0; i < refChar.Bones.Count; i++)
		{
			if (!refChar.Bones[i].IsEndSite)
			{
				result.Add(refChar.Bones[i], tempCopy.Bones[i].Name);
			}
		}

		return result;
	}
}
