/*
 * Builds a bone mapping from a character to a target, naming fourteen of the character's bones for
 * the base mapping. It can also load a character from a BVH resource and rescale a mapped bone's
 * first child to the source bone's length.
 */
using telriNor.CharacterAnimation;

public sealed class CharacterSetup : BoneMapping {
    public CharacterSetup(Character3D character, Character3D target) : base(character, target, CreateBoneNames(character)) {
    }

    private void ScaleChildOffset(Bone3D bone) {
        // Both bones need at least one child. The mapped child keeps its direction and takes the
        // source length, so a source length of 0.4 against a mapped 0.5 gives a scale of 0.8.
        var mappedChild = GetMappedBone(bone).Children[0];
        var scale = bone.Children[0].Offset.Length() / mappedChild.Offset.Length();
        mappedChild.DefaultOffset = scale * mappedChild.Offset;
    }

    private static Character3D LoadReferenceCharacter() {
        BvhCharacterLoader loader = new BvhCharacterLoader();
        loader.LoadFromStream(ResourceStreamLoader.OpenResource(StringLookup.LoadString(-1634205847)), null);
        return loader.GetCharacter();
    }

    private static System.Collections.Generic.Dictionary<Bone3D, string>
    CreateBoneNames(Character3D character) {
        // The dictionary initializer calls Add, so two equal bones as keys throw an
        // ArgumentException.
        return new System.Collections.Generic.Dictionary<Bone3D, string> {
            { character.Root, StringLookup.LoadString(-1634208592) }, 
            { character.Chest, StringLookup.LoadString(-1634217291) }, 
            { character.LThigh, StringLookup.LoadString(-1634208611) }, 
            { character.LShin, StringLookup.LoadString(-1634208529) }, 
            { character.LFoot, StringLookup.LoadString(-1634208514) }, 
            { character.RThigh, StringLookup.LoadString(-1634208560) }, 
            { character.RShin, StringLookup.LoadString(-1634207965) }, 
            { character.RFoot, StringLookup.LoadString(-1634207949) }, 
            { character.LClavicle, StringLookup.LoadString(-1634207981) }, 
            { character.LShoulder, StringLookup.LoadString(-1634207904) }, 
            { character.LForearm, StringLookup.LoadString(-1634207873) }, 
            { character.RClavicle, StringLookup.LoadString(-1634209446) }, 
            { character.RShoulder, StringLookup.LoadString(-1634209368) }, 
            { character.RForearm, StringLookup.LoadString(-1634209404) }, 
        };
    }
}
