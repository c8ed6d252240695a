using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;

namespace telriNor.SMD;

/// <summary>
/// Reads the nodes and skeleton of a Valve Source Engine SMD file (version 1) into a character
/// with one pose per time block; any later block (triangles) is not read. SMD holds no frame
/// rate: the frame interval stays at ImporterBase's default of 30 frames per second, Source's own
/// default.
/// </summary>
public sealed class SmdCharacterLoader : ImporterBase
{
    /// <summary>
    /// Source Engine units are inches: 0.0254 turns them into metres.
    /// </summary>
    public static float importScale = 0.0254f;
    private TextReader reader;
    private int lineNumber;

    public override void LoadFromStream(Stream stream, GraphicsDevice device)
    {
        using (reader = new StreamReader(stream))
            Parse();
    }

    private void Parse()
    {
        Character3D character = new Character3D();
        SetCharacter(character);
        Check(ReadLine() == "version 1", "version 1");
        Check(ReadLine() == "nodes", "nodes");
        string line;
        // Nodes are "id "name" parentId", numbered from 0, each parent listed before its children.
        while ((line = ReadLine()) != "end")
        {
            string[] parts = line.Split('"');
            int id = 0, parent = 0;
            Check(parts.Length == 3 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id == character.Bones.Count
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out parent) && parent >= -1 && parent < id,
                "node " + character.Bones.Count + " \"name\" parentId");
            Bone3D bone = new Bone3D { Name = parts[1], Index = id, Character = character };
            if (parent >= 0)
                character.Bones[parent].AddChild(bone);
            else if (character.Root == null)
                character.Root = bone;
            character.Bones.Add(bone);
        }
        Check(character.Root != null, "at least one node");

        Check(ReadLine() == "skeleton", "skeleton");
        List<Pose3D> poses = new List<Pose3D>();
        line = ReadLine();
        while (line != "end")
        {
            Check(line.StartsWith("time "), "time N or end");
            Pose3D pose = new Pose3D(character.Bones.Count);
            int count = 0;
            while ((line = ReadLine()) != "end" && !line.StartsWith("time "))
            {
                string[] values = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                int id = 0;
                Check(values.Length == 7 && int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= 0 && id < character.Bones.Count,
                    "boneId posX posY posZ rotX rotY rotZ");
                Bone3D bone = character.Bones[id];
                Vector3 position = importScale * new Vector3(ParseFloat(values[1]), ParseFloat(values[2]), ParseFloat(values[3]));
                pose.Rotations[id] = new EulerAngles123(ParseFloat(values[4]), ParseFloat(values[5]), ParseFloat(values[6])).ToQuaternion();
                // The root's position is the pose's translation; the other bones take their
                // offsets from the first time block.
                if (bone == character.Root)
                    pose.Translation = position;
                else if (poses.Count == 0)
                    bone.DefaultOffset = position;
                count++;
            }
            Check(count == character.Bones.Count, character.Bones.Count + " bones in the time block, not " + count);
            poses.Add(pose);
        }
        Check(poses.Count > 0, "a time block");

        SetPoses(poses.ToArray());
        character.BindPose = poses[0].Clone();
        character.CurrentPose = character.BindPose.Clone();
        character.DefaultBindPoseTranslation = character.BindPose.Translation;
        foreach (Bone3D bone in character.Bones)
        {
            // SMD has no end sites: its leaves stand for them, as BVH's end sites do.
            bone.IsEndSite = bone.Children.Count == 0;
            bone.Limit.Orientation = character.BindPose.Rotations[bone.Index];
        }
    }

    /// <summary>
    /// The next line that is not blank, trimmed; the end of the file is an error, since the
    /// skeleton's end comes first.
    /// </summary>
    private string ReadLine()
    {
        string line;
        do
        {
            line = reader.ReadLine();
            lineNumber++;
            Check(line != null, "more lines before the end of the file");
        } while (line.Trim().Length == 0);
        return line.Trim();
    }

    private void Check(bool valid, string expected)
    {
        if (!valid)
            throw new FormatException(string.Format("SMD line {0}: expected {1}.", lineNumber, expected));
    }

    public override BoneMapping CreateBoneMapping(Character3D target)
    {
        return GetCharacter().IsCompatible(target) ? null : new BoneMapping(target, GetCharacter(), new Dictionary<Bone3D, string>());
    }
}
