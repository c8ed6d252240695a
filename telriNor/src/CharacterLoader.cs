/*
 * Loads a default Character3D by handing an embedded resource stream, named through the string
 * table, to a character loader.
 */
using telriNor.CharacterAnimation;

public sealed class CharacterLoader : BoneNameMap
{
	private static Character3D LoadDefaultCharacter()
	{
		BvhCharacterLoader loader = new BvhCharacterLoader();
		loader.LoadFromStream(ResourceStreamLoader.OpenResource(StringLookup.LoadString(-1634206396)), null);
		return loader.GetCharacter();
	}
}
