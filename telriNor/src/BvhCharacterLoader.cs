/*
 * Reads a text stream that describes a bone hierarchy followed by per-frame channel values, and
 * builds a Character3D with its bones, an array of poses and a frame interval. Parse walks the
 * hierarchy section with a `current` bone as a cursor: the cursor moves down to each new bone and
 * back up to its parent on a closing line. Each bone gets a NameWeightMap that lists its channel
 * names in file order. Each motion line is split into numbers, which are used up in that same map
 * order and turned into one rotation per map plus a root translation. At the end, offsets and
 * translations are scaled, the first pose becomes the bind pose, and each bone is given its index
 * and a link to the character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class BvhCharacterLoader : ImporterBase
{
    /// <summary>
    /// Shared reader for the whole load. It is set by LoadFromStream, set again by Parse, and
    /// closed once the motion data has been read.
    /// </summary>
    private TextReader pReader;
    /// <summary>
    /// Counts every ReadLine call, including the last one that returns null.
    /// </summary>
    private int pLineNumber;
    /// <summary>
    /// Static, so a change affects every later load. At 0.01, a bone offset of (100, 0, 50) becomes
    /// (1, 0, 0.5) in ApplyScale.
    /// </summary>
    public static float importScale = 0.01f;

    public override void LoadFromStream(Stream stream, GraphicsDevice device)
    {
        pReader = new StreamReader(stream);
        Parse(pReader);
    }

    private void Parse(TextReader reader)
    {
        // A fresh character is installed first, so every later GetCharacter call in Parse refers
        // to this load's character.
        SetCharacter(new Character3D());
        Bone3D root = null;
        List<NameWeightMap> maps = new List<NameWeightMap>();
        pReader = reader;
        // Lines come back trimmed, so the first line must equal the looked-up header string
        // exactly, apart from surrounding whitespace.
        string line = ReadLine();
        if (line != StringLookup.LoadString(-1634214731))
        {
            throw new Exception(StringLookup.LoadString(-1634213958));
        }

        //read the skeleton hierarchy
        Bone3D current = new Bone3D();
        // Hierarchy loop: it ends at the looked-up terminating line, and reaching end of stream
        // before that line throws.
        while ((line = ReadLine()) != StringLookup.LoadString(-1634214715))
        {
            if (line == null)
            {
                throw new Exception(StringLookup.LoadString(-1634213997));
            }
            if (line.Length > 0)
            {
                // The keyword is the first token of the line; the bone name, if any, is the
                // second.
                string keyword = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries)[0];
                // Three kinds of line open a bone: two keyword kinds, and a third kind that is
                // matched against the whole line and creates an end bone.
                if (keyword == StringLookup.LoadString(-1634213897) ||
                    keyword == StringLookup.LoadString(-1634213894) ||
                    line == StringLookup.LoadString(-1634214047))
                {
                    NameWeightMap map = new NameWeightMap();
                    Bone3D bone = new Bone3D();
                    // Only the second keyword kind and end bones are attached under the cursor. A
                    // bone of the first kind becomes `root` and is not added as a child of the
                    // unnamed starting bone.
                    if (keyword == StringLookup.LoadString(-1634213894) || line == StringLookup.LoadString(-1634214047))
                    {
                        current.AddChild(bone);
                    }
                    if (keyword == StringLookup.LoadString(-1634213897))
                    {
                        root = bone;
                    }
                    if (keyword == StringLookup.LoadString(-1634213897) || keyword == StringLookup.LoadString(-1634213894))
                    {
                        // Named bones register their map here, so the order of `maps` is
                        // depth-first file order. Every later index into poses and Bones relies on
                        // that order.
                        bone.Name = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries)[1];
                        map.Bone = bone;
                        maps.Add(map);
                    }
                    else
                    {
                        // End bones are named after the cursor bone plus a suffix. Their map never
                        // gets channels, so they use up no motion values but still take a rotation
                        // slot in each pose.
                        bone.Name = current.Name + StringLookup.LoadString(-1634213938);
                        bone.IsEndSite = true;
                        map.Bone = bone;
                        maps.Add(map);
                    }
                    // The line right after a bone opener must equal the looked-up block-opening
                    // string; otherwise the offending line is put into the exception message.
                    if ((line = ReadLine()) != StringLookup.LoadString(-1634217445))
                    {
                        throw new Exception(StringLookup.LoadString(-1634213935) + line);
                    }
                    line = ReadLine();
                    // Tokens 1 to 3 of the offset line become X, Y and Z. A line with fewer than
                    // four tokens throws IndexOutOfRangeException.
                    if (line != null && line.StartsWith(StringLookup.LoadString(-1634214349)))
                    {
                        string[] parts = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                        Vector3 offset = new Vector3();
                        offset.X = ParseFloat(parts[1]);
                        offset.Y = ParseFloat(parts[2]);
                        offset.Z = ParseFloat(parts[3]);
                        bone.DefaultOffset = offset;
                    }
                    else
                    {
                        throw new Exception(StringLookup.LoadString(-1634214396) + line);
                    }
                    // Only named bones have a channel line. Tokens from index 2 onward are channel
                    // names, and the order in which they are added decides both the order values
                    // are read and the order rotations are composed.
                    if (keyword == StringLookup.LoadString(-1634213897) || keyword == StringLookup.LoadString(-1634213894))
                    {
                        line = ReadLine();
                        if (line != null && line.StartsWith(StringLookup.LoadString(-1634214301)))
                        {
                            string[] channels = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 2; i < channels.Length; ++i)
                            {
                                if (channels[i] != null && channels[i] != string.Empty)
                                {
                                    map.Add(channels[i]);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(StringLookup.LoadString(-1634214286) + line);
                        }
                    }
                    // Moving the cursor to the new bone makes any bones opened after it into its
                    // children.
                    current = bone;
                }
                // A closing line moves the cursor up one level. When no bone opener matched,
                // `line` is still the line that was just read.
                if (line == StringLookup.LoadString(-1634217373))
                {
                    current = current.Parent;
                }
            }
        }

        //frame count
        do
        {
            // Blank lines are skipped before each header. A header line is split on ':' and
            // checked against its looked-up label before its value is parsed.
            line = ReadLine();
        } while (line != null && line.Length == 0);
        if (line != null)
        {
            string[] frameParts = line.Split(new char[] { ':' });
            if (frameParts[0] == StringLookup.LoadString(-1634214305))
            {
                int.Parse(frameParts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        //frame time
        do
        {
            line = ReadLine();
        } while (line != null && line.Length == 0);
        if (line != null)
        {
            string[] timeParts = line.Split(new char[] { ':' });
            if (timeParts[0] == StringLookup.LoadString(-1634214240))
            {
                string frameTimeText = timeParts[1].Trim();
                double frameTime = double.Parse(frameTimeText, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
                // TimeSpan ticks are 100 ns each, so seconds are multiplied by 1e7. For example,
                // 0.0333333 s becomes 333333 ticks, about 33.3 ms; the cast drops any fractional
                // tick.
                long ticks = (long)(frameTime * 1e7);
                SetFrameInterval(TimeSpan.FromTicks(ticks));
            }
        }

        GetCharacter().Root = root;
        // Bones are added in map order, end bones included. Bones[i] therefore matches
        // pose.Rotations[i].
        foreach (NameWeightMap map in maps)
        {
            GetCharacter().Bones.Add(map.Bone);
        }

        //read the motion data
        List<Pose3D> poses = new List<Pose3D>();
        // Each non-empty line is one frame. Values are used in sequence across all maps' channel
        // names, so a line with fewer values than channels throws, and extra values are ignored.
        while ((line = ReadLine()) != null)
        {
            if (line.Length == 0)
            {
                continue;
            }
            string[] values = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            int valueIndex = 0;
            foreach (NameWeightMap map in maps)
            {
                foreach (string name in map.names)
                {
                    map.weights[name] = ParseFloat(values[valueIndex]);
                    valueIndex++;
                }
            }
            Pose3D pose = new Pose3D(maps.Count);
            int boneIndex = 0;
            foreach (NameWeightMap map in maps)
            {
                // The position channels replace the bone's Offset only when their vector length is
                // above float.Epsilon. A frame whose position values are exactly (0, 0, 0)
                // therefore keeps Offset.
                Vector3 translation = map.Bone.Offset;
                Vector3 position = new Vector3();
                position.X = map.GetWeight(StringLookup.LoadString(-1634214223));
                position.Y = map.GetWeight(StringLookup.LoadString(-1634214271));
                position.Z = map.GetWeight(StringLookup.LoadString(-1634214255));
                if (position.Length() > float.Epsilon)
                {
                    translation = position;
                }
                Quaternion rotation = Quaternion.Identity;
                Quaternion xRotation = Quaternion.Identity;
                Quaternion yRotation = Quaternion.Identity;
                Quaternion zRotation = Quaternion.Identity;
                // Every channel value, position values included, is converted to radians and
                // checked for NaN. Names matching the three looked-up strings (ignoring case) pick
                // the X, Y or Z axis, and the results are multiplied onto `rotation` in channel
                // order; for example, listing Z, X, Y gives Identity·Z·X·Y.
                foreach (string name in map.names)
                {
                    float angle = MathHelper.ToRadians(map.GetWeight(name));
                    if (float.IsNaN(angle))
                    {
                        throw new ArithmeticException(StringLookup.LoadString(-1634214175));
                    }
                    if (name.Equals(StringLookup.LoadString(-1634215642), StringComparison.InvariantCultureIgnoreCase))
                    {
                        xRotation = Quaternion.CreateFromAxisAngle(new Vector3(1f, 0f, 0f), angle);
                        xRotation.Normalize();
                        rotation *= xRotation;
                    }
                    if (name.Equals(StringLookup.LoadString(-1634215626), StringComparison.InvariantCultureIgnoreCase))
                    {
                        yRotation = Quaternion.CreateFromAxisAngle(new Vector3(0f, 1f, 0f), angle);
                        yRotation.Normalize();
                        rotation *= yRotation;
                    }
                    if (name.Equals(StringLookup.LoadString(-1634215674), StringComparison.InvariantCultureIgnoreCase))
                    {
                        zRotation = Quaternion.CreateFromAxisAngle(new Vector3(0f, 0f, 1f), angle);
                        zRotation.Normalize();
                        rotation *= zRotation;
                    }
                }
                // The composed rotation is normalized once more so that small floating-point drift
                // from the products does not build up.
                rotation.Normalize();
                pose.Rotations[boneIndex] = rotation;
                boneIndex++;
                // Only the root's translation is stored in the pose; other bones keep just a
                // rotation.
                if (map.Bone == root)
                {
                    pose.Translation = translation;
                }
            }
            poses.Add(pose);
        }
        pReader.Close();

        // With no motion lines, a single pose with identity rotations is created, so the
        // `GetPoses()[0]` used below always exists.
        if (poses.Count == 0)
        {
            poses.Add(new Pose3D(GetCharacter().Bones.Count));
            for (int i = 0; i < GetCharacter().Bones.Count; ++i)
            {
                poses[0].Rotations[i] = Quaternion.Identity;
            }
        }
        SetPoses(poses.ToArray());
        // Scaling runs after SetPoses because ApplyScale goes through GetPoses to scale the
        // translations.
        ApplyScale(importScale);
        // Bones[0] is the first bone in file order. Its offset is zeroed after scaling, so the
        // scaled value is what gets overwritten.
        GetCharacter().Bones[0].DefaultOffset = Vector3.Zero;
        // The bind pose is a clone of the first frame, and CurrentPose is a separate clone of it.
        GetCharacter().BindPose = GetPoses()[0].Clone();
        GetCharacter().CurrentPose = GetCharacter().BindPose.Clone();
        GetCharacter().DefaultBindPoseTranslation = GetCharacter().BindPose.Translation;
        for (int i = 0; i < GetCharacter().Bones.Count; ++i)
        {
            // Each bone's limit orientation starts at its bind rotation. Index matches the bone's
            // position in both Bones and pose.Rotations.
            GetCharacter().Bones[i].Limit.Orientation = GetCharacter().BindPose.Rotations[i];
            GetCharacter().Bones[i].Index = i;
            GetCharacter().Bones[i].Character = GetCharacter();
        }
    }

    /// <summary>
    /// Trimming here lets every caller compare lines exactly, whatever the indentation. Null passes
    /// through unchanged so callers can detect end of stream.
    /// </summary>
    private string ReadLine()
    {
        string line = pReader.ReadLine();
        pLineNumber++;
        if (line != null)
        {
            line = line.Trim();
        }
        return line;
    }

    /// <summary>
    /// A uniform scale matrix is the same as multiplying by `factor`; at 0.01, (200, 50, 0) becomes
    /// (2, 0.5, 0). The result is read from Offset and written to DefaultOffset. Root translations
    /// are scaled and rotations are left unchanged.
    /// </summary>
    private void ApplyScale(float factor)
    {
        Matrix scale = Matrix.CreateScale(factor, factor, factor);
        foreach (Bone3D bone in GetCharacter().Bones)
        {
            bone.DefaultOffset = Vector3.Transform(bone.Offset, scale);
        }
        foreach (Pose3D pose in GetPoses())
        {
            pose.Translation = Vector3.Transform(pose.Translation, scale);
        }
    }

    /// <summary>
    /// Returns null when the loaded character is already compatible with `target`. Otherwise the
    /// first matching bone-name test, in the order written, chooses the initializer; if none
    /// matches, a mapping with an empty dictionary is returned.
    /// </summary>
    public override BoneMapping CreateBoneMapping(Character3D target)
    {
        if (GetCharacter().IsCompatible(target))
        {
            return null;
        }
        if (HasBone(StringLookup.LoadString(-1634215658)))
        {
            return BoneMapping.CreateMaxInitializer(target, GetCharacter());
        }
        if (HasBone(StringLookup.LoadString(-1634215581)) && HasBone(StringLookup.LoadString(-1634215575)))
        {
            return BoneMapping.CreateMayaInitializer(target, GetCharacter());
        }
        if (HasBone(StringLookup.LoadString(-1634215560)))
        {
            return BoneMapping.CreateLXS2015Initializer(target, GetCharacter());
        }
        return new BoneMapping(target, GetCharacter(), new Dictionary<Bone3D, string>());
    }
}
