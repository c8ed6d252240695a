using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

/// <summary>
/// Maps the bones of a desired character to bones, by name, of an available character (for
/// example one read by an importer), with the settings the retargeting reads.
/// </summary>
public class BoneMapping
{
    protected Character3D desired;
    protected Character3D available;
    protected Dictionary<Bone3D, string> map;
    public string MapName;
    public Quaternion RolloverPose = Quaternion.Identity;
    public float BodyDistortion;
    public bool EnableBodyDistortion;
    public bool NeedsAlignment = true;
    public bool Enabled;
    public string SkipBonePriorityOnNotMatch;

    protected BoneMapping()
    {
        map = new Dictionary<Bone3D, string>();
    }

    public BoneMapping(Character3D desired, Character3D available, Dictionary<Bone3D, string> map)
    {
        this.desired = desired;
        this.available = available;
        this.map = map;
    }

    /// <summary>
    /// The available character's bone mapped to the given desired bone, or null.
    /// </summary>
    protected Bone3D GetMappedBone(Bone3D bone)
    {
        string name;
        return map.TryGetValue(bone, out name) ? available[name] : null;
    }

    // The three preset name tables the importers choose by marker bones.
    public static BoneMapping CreateMaxInitializer(Character3D desired, Character3D available)
    {
        return new BindPoseBuilder(desired, available);
    }

    public static BoneMapping CreateMayaInitializer(Character3D desired, Character3D available)
    {
        return new BoneNameMapper(desired, available);
    }

    public static BoneMapping CreateLXS2015Initializer(Character3D desired, Character3D available)
    {
        return new CharacterSetup(desired, available);
    }
}
