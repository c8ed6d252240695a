/*
 * Reads a line-based text file into a Character3D: a header, a bone list, a series of frames whose
 * first becomes the bind pose, and an optional block of textured, skinned triangles grouped by
 * material. LoadFromStream starts the parse in ParseSkeletonAndPoses, which hands the mesh block
 * to ReadMeshes and ParseVertex. All of them pull trimmed lines from the shared stream field
 * through read(). A "#skin" line closes each section. CreateBoneMapping later reorients the loaded
 * data when the root's bind position is not mostly along Y, then maps a desired character's bones
 * onto the loaded bone names using one of two fixed name tables.
 */
using System;
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.EulerAngles;

/// <summary>
/// Holds the parsed character, poses and mesh tracks through the ImporterBase accessors, so
/// CreateBoneMapping works on whatever the last parse left there.
/// </summary>
public sealed class SkinnedAnimationLoader : ImporterBase
{
    /// <summary>
    /// Shared by read() and every parse step; both LoadFromStream and ParseSkeletonAndPoses assign
    /// it, and the parse closes it once the mesh block has been read.
    /// </summary>
    private TextReader stream;
    /// <summary>
    /// Counts every line consumed through read().
    /// </summary>
    private int curLine = 0;
    private GraphicsDevice g_device;
    /// <summary>
    /// Full path of the source file; ReadMeshes builds texture paths from its folder, and it stays
    /// unset when parsing starts from LoadFromStream or ParseSkeletonAndPoses directly.
    /// </summary>
    private string m_filename;
    /// <summary>
    /// Stays identity unless AdjustUpAxis finds the root off the Y axis, in which case it holds the
    /// root's bind rotation and becomes the mapping's rollover pose.
    /// </summary>
    private Quaternion upAxisCorrection = Quaternion.Identity;
    public SkinnedAnimationLoader()
    {
    }
    public override void LoadFromFile(string file, GraphicsDevice device)
    {
        // Recorded so ReadMeshes can resolve texture paths relative to this file.
        m_filename = Path.GetFullPath(file);
        base.LoadFromFile(file, device);
    }
    public override void LoadFromStream(Stream file, GraphicsDevice device)
    {
        stream = new StreamReader(file);
        g_device = device;
        ParseSkeletonAndPoses(stream);
    }

    /// <summary>
    /// Expected layout: "#SKELETON_FV1", "#SKELETON", one line per bone, "#SKIN", "#POSE", frame
    /// blocks, "#SKIN", then an optional mesh block; header checks ignore case.
    /// </summary>
    public void ParseSkeletonAndPoses(TextReader reader)
    {
        stream = reader;

        string str = read(); // #SKELETON_FV1
        if (str.ToLowerInvariant() != "#skeleton_fv1")
            throw new Exception("Invalid psk file.");

        str = read(); // #SKELETON
        if (str.ToLowerInvariant() != "#skeleton")
            throw new Exception("Missing skeleton section in psk file.");

        // convert into a character
        SetCharacter(new Character3D());

        // Read in all bones
        while ((str = read()).ToLowerInvariant() != "#skin")
        {
            // Bone line: tokens[1] is the quoted name and tokens[2] the parent's index, negative
            // for none; tokens[0] is not read.
            string[] tokens = str.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

            Bone3D bone = new Bone3D();
            bone.Name = tokens[1].Replace("\"", string.Empty);
            bone.Character = GetCharacter();
            // A bone's index is its position in file order, which pose lines and parent references
            // both use.
            bone.Index = GetCharacter().Bones.Count;
            GetCharacter().Bones.Add(bone);

            // The parent must appear earlier in the file, because it is looked up in the list
            // built so far; for example, parent 3 while only 2 bones exist throws.
            int parentID = int.Parse(tokens[2]);
            if (parentID >= 0)
            {
                bone.Parent = GetCharacter().Bones[parentID];
                GetCharacter().Bones[parentID].AddChild(bone);
            }
        }

        Bone3D idle = GetCharacter().FindBoneCaseInsensitive("idle");
        if (idle != null)
        {
            // look for idle (root) bone and stick as the root
            GetCharacter().Root = idle;
        }
        else
        {
            // take first bone as root
            GetCharacter().Root = GetCharacter().Bones[0];
        }

        // Read in #POSE (Frame)
        if ((str = read()).ToLowerInvariant() != "#pose")
            throw new Exception("Missing animation data section in psk file.");

        List<Pose3D> poses = new List<Pose3D>();
        Pose3D pose = null;
        // Each "frame" line closes the pending pose and starts a new one sized to the bone count,
        // and every other line fills the pending pose, so the section must open with a frame line.
        while ((str = read().ToLowerInvariant()) != "#skin")
        {
            // grab animation
            if (str.ToLowerInvariant().StartsWith("frame"))
            {
                if (pose != null)
                {
                    poses.Add(pose);
                }

                pose = new Pose3D(GetCharacter().Bones.Count);
            }
            else
            {
                string[] tokens = str.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

                // Pose line: bone index, then position x y z, then three Euler angles that
                // EulerAngles123 turns into a quaternion.
                int boneIndex = int.Parse(tokens[0]);

                // position
                Vector3 position = new Vector3();
                position.X = ParseFloat(tokens[1]);
                position.Y = ParseFloat(tokens[2]);
                position.Z = ParseFloat(tokens[3]);

                position /= 1.0f;

                // quat
                EulerAngles123 angle = new EulerAngles123()
                {
                    RX = ParseFloat(tokens[4]),
                    RY = ParseFloat(tokens[5]),
                    RZ = ParseFloat(tokens[6]),
                };
                Quaternion quat = angle.ToQuaternion();
                pose.Rotations[boneIndex] = quat;

                // The root's position becomes the pose translation. Other bones' positions are
                // stored as DefaultOffset only while poses is empty, and that holds for the whole
                // first frame, because a frame is added only when the next frame line arrives.
                // With frames 0, 1 and 2, only frame 0 sets offsets.
                if (boneIndex == GetCharacter().Root.Index)
                {
                    pose.Translation = position;
                }
                else if (poses.Count == 0)
                {
                    // only during the bind pose
                    GetCharacter().Bones[boneIndex].DefaultOffset = position;
                }
            }
        }

        // the last pose has also been parsed
        poses.Add(pose);

        // ReadMeshes continues on the same stream, so it must run before Close.
        ReadMeshes();
        stream.Close();

        // update bind pose
        GetCharacter().BindPose = poses[0].Clone();
        // Each bone's limit orientation starts at its bind-pose rotation.
        for (int i = 0; i < GetCharacter().Bones.Count; i++)
        {
            GetCharacter().Bones[i].Limit.Orientation = GetCharacter().BindPose.Rotations[i];
        }
        GetCharacter().DefaultBindPoseTranslation = GetCharacter().BindPose.Translation;

        // Set poses
        GetCharacter().CurrentPose = poses[0].Clone();
        // The first frame stays in the pose array and is also cloned separately into BindPose and
        // CurrentPose, so changing one copy leaves the others unchanged.
        SetPoses(poses.ToArray());
    }

    private void ReadMeshes()
    {
        // At end of input read() returns null and no mesh is loaded; any line other than
        // "#mesh_tris" is also skipped without reading further.
        string str = read(); // #MESH_TRIS (optional)
        if (str != null)
        {
            if (str.ToLowerInvariant() == "#mesh_tris")
            {
                // Keeps material keys in first-seen order, so keys[i] gives a fixed track order
                // whatever order the Dictionary enumerates in.
                List<string> keys = new List<string>();
                Dictionary<string, List<ImportedSkinnedVertex>> meshDataByMaterial = new Dictionary<string, List<ImportedSkinnedVertex>>();

                // Each triangle takes four lines: a lowercased material key, which also lowercases
                // the texture path, then three vertex lines appended in order to that material's
                // list.
                while ((str = read().ToLowerInvariant()) != "#skin")
                {
                    string key = str;
                    List<ImportedSkinnedVertex> verts;


                    if (!meshDataByMaterial.ContainsKey(key))
                    {
                        keys.Add(key);
                        verts = new List<ImportedSkinnedVertex>();
                        meshDataByMaterial.Add(key, verts);
                    }
                    else
                        verts = meshDataByMaterial[key];


                    verts.Add(ParseVertex(read()));
                    verts.Add(ParseVertex(read()));
                    verts.Add(ParseVertex(read()));
                }

                SetTracks(new List<Bone>(meshDataByMaterial.Count));
                for (int i = 0; i < meshDataByMaterial.Count; i++)
                {
                    // One track per material, holding that material's vertices.
                    Bone m = new Bone();
                    m.CullMode = CullMode.CullClockwiseFace;
                    m.ImportedVertices = meshDataByMaterial[keys[i]].ToArray();

                    // A key without a slash is taken as a bare texture name with ".tga" appended;
                    // a key with a slash is used as given, relative to the source file's folder,
                    // so m_filename must have been set through LoadFromFile first.
                    m.Texture = LoadTexture(g_device, System.IO.Path.GetDirectoryName(m_filename) + Path.DirectorySeparatorChar +
                        (keys[i].Contains("/") ? keys[i] : keys[i] + ".tga"));

                    GetTracks().Add(m);
                    RaiseRefreshIfDue();
                }

            }

        }

    }

    /// <summary>
    /// Vertex line: tokens[0] is a single bone index, 1–3 the position, 4–6 the normal, 7–8 the UV,
    /// and optionally tokens[9] gives an influence count followed by index/weight pairs.
    /// </summary>
    private ImportedSkinnedVertex ParseVertex(string str)
    {
        string[] tokens = str.Split(ImporterBase.Separators, StringSplitOptions.RemoveEmptyEntries);
        int count = ImporterBase.ParseInt32(tokens[0]);

        // vert (x,y,z)
        ImportedSkinnedVertex v = new ImportedSkinnedVertex();
        v.Position.X = ImporterBase.ParseFloat(tokens[1]);
        v.Position.Y = ImporterBase.ParseFloat(tokens[2]);
        v.Position.Z = ImporterBase.ParseFloat(tokens[3]);

        // normal (x, y, z)
        v.Normal.X = ImporterBase.ParseFloat(tokens[4]);
        v.Normal.Y = ImporterBase.ParseFloat(tokens[5]);
        v.Normal.Z = ImporterBase.ParseFloat(tokens[6]);

        // texture uv (u,v)
        v.TextureCoordinate.X = ImporterBase.ParseFloat(tokens[7]);
        // V is flipped, so a file value of 0.25 becomes 0.75.
        v.TextureCoordinate.Y = 1 - ImporterBase.ParseFloat(tokens[8]);

        if (tokens.Length > 9)
        {
            int boneCount = ParseInt32(tokens[9]);

            int pos = 10;
            int[] boneIndices = new int[4];
            float[] weights = new float[4];
            float sumWeights = 0;
            // At most four influences are kept, and pairs after the fourth are never read.
            for (int i = 0; i < boneCount && i < 4; i++)
            {
                boneIndices[i] = ParseInt32(tokens[pos++]);
                weights[i] = ParseFloat(tokens[pos++]);
                sumWeights += weights[i];
            }
            // Kept weights are scaled to sum to one, so 0.6 and 0.6 become 0.5 and 0.5; with a
            // zero sum the first slot takes full weight, whatever index it holds.
            if (sumWeights > 0)
            {
                for (int i = 0; i < boneCount && i < 4; i++)
                {
                    weights[i] = weights[i] / sumWeights;
                }
            }
            else
            {
                weights[0] = 1;
            }

            // Indices are stored as half floats, which hold whole numbers exactly only up to 2048.
            v.BlendIdices = new HalfVector4(boneIndices[0], boneIndices[1], boneIndices[2], boneIndices[3]);
            v.BlendWeight = new HalfVector4(weights[0], weights[1], weights[2], weights[3]);

        }
        else
        {

            // Without weight data, the vertex follows the bone given by tokens[0] alone.
            v.BlendIdices = new HalfVector4(count, 0, 0, 0);
            v.BlendWeight = new HalfVector4(1f, 0, 0, 0);

        }
        return v;
    }


    private string read()
    {
        // Returns null at end of input, otherwise the line with surrounding whitespace removed.
        string line = stream.ReadLine();
        curLine++;
        if (line != null)
            line = line.Trim();
        return line;
    }

    public override BoneMapping CreateBoneMapping(Character3D character)
    {
        // Runs first because it rewrites the bind pose, frames and vertices in place, so the
        // mapping is built on the corrected data.
        AdjustUpAxis();

        BoneMapping map;

        // A "Bone_009" bone selects the numbered name table; otherwise the "Bip001" table is used.
        if (GetCharacter().Contains("Bone_009"))
        {
            map = CreateNamedMapping(character, GetCharacter());
        }
        else
        {
            map = CreateDefaultMapping(character, GetCharacter());
        }

        // Either builder returns null when the loaded skeleton IsCompatible with the desired one.
        if (map == null)
            return null;

        map.MapName = "SoldierOneMapping";
        map.RolloverPose = upAxisCorrection;
        map.BodyDistortion = 0.7f;
        map.EnableBodyDistortion = true;

        return map;
    }

    private void AdjustUpAxis()
    {
        // Takes the root's absolute bind-pose position and expects Y to be its largest part; for
        // example, (0, 1, 5) has Z above Y and triggers the correction.
        Vector3 translation = GetCharacter().Root.GetAbsoluteTransform(GetCharacter().BindPose).Translation;
        bool up_axis_wrong = translation.Y < translation.X || translation.Y < translation.Z;

        if (up_axis_wrong)
        {
            Quaternion quat = GetCharacter().BindPose.Rotations[GetCharacter().Root.Index];
            quat.Normalize();
            Quaternion quat2 = Quaternion.Inverse(quat);

            // correct root orientation
            GetCharacter().BindPose.Rotations[GetCharacter().Root.Index] = Quaternion.Identity;
            // RotateModel inverts quat itself, so vertices and normals are rotated by quat2, the
            // same rotation applied to the translations below.
            RotateModel(quat);

            // correct root translation
            GetCharacter().DefaultBindPoseTranslation =
                Vector3.Transform(GetCharacter().DefaultBindPoseTranslation, quat2);
            GetCharacter().BindPose.Translation = GetCharacter().DefaultBindPoseTranslation;

            // Stored so CreateBoneMapping can hand the correction to the mapping as its rollover pose.
            this.upAxisCorrection = quat;

            // adjust each frame too
            for (int i = 0; i < GetPoses().Length; i++)
            {
                GetPoses()[i].Translation = Vector3.Transform(GetPoses()[i].Translation, quat2);
                // Rotating every frame's root by quat2 makes frame 0, the source of the bind pose,
                // end with an identity root rotation for a unit quaternion, which matches the bind
                // pose set above.
                GetPoses()[i].Rotations[GetCharacter().Root.Index] = quat2 * GetPoses()[i].Rotations[GetCharacter().Root.Index];
            }
        }
    }

    private void RotateModel(Quaternion quat)
    {
        // Tracks stay null when no mesh block was read, leaving nothing to rotate.
        if (GetTracks() != null)
        {
            quat = Quaternion.Inverse(quat);

            foreach (var data in GetTracks())
            {
                for (int j = 0; j < data.ImportedVertices.Length; j++)
                {
                    data.ImportedVertices[j].Position = Vector3.Transform(data.ImportedVertices[j].Position, quat);
                    data.ImportedVertices[j].Normal = Vector3.Transform(data.ImportedVertices[j].Normal, quat);
                }
            }
        }
    }

    public static BoneMapping
        CreateNamedMapping(Character3D desiredCharacter, Character3D availableCharacter)
    {
        // Returns null when availableCharacter IsCompatible with the desired one; otherwise maps
        // each desired bone to a loaded bone name. Dictionary.Add throws if two desired properties
        // are the same Bone3D.
        if (availableCharacter.IsCompatible(desiredCharacter))
            return null;

        Dictionary<Bone3D, string> map = new Dictionary<Bone3D, string>();

        // look for idle bone
        string root = "idle";
        // The root maps to "idle" when the loaded skeleton has it, else to "Bone_001".
        if (availableCharacter.Contains(root))
        {
            map.Add(desiredCharacter.Root, "idle");
        }
        else
        {
            map.Add(desiredCharacter.Root, "Bone_001");
        }

        map.Add(desiredCharacter.MiddleSpine, "Bone_009");
        map.Add(desiredCharacter.Chest, "Bone_002");
        map.Add(desiredCharacter.Neck, "Bone_016");
        map.Add(desiredCharacter.Head, "Bone_017");

        // Left Foot
        map.Add(desiredCharacter.LThigh, "Bone_026");
        map.Add(desiredCharacter.LShin, "Bone_025");
        map.Add(desiredCharacter.LFoot, "Bone_023");
        map.Add(desiredCharacter.LToe, "Bone_024");

        // Right Foot
        map.Add(desiredCharacter.RThigh, "Bone_029");
        map.Add(desiredCharacter.RShin, "Bone_030");
        map.Add(desiredCharacter.RFoot, "Bone_031");
        map.Add(desiredCharacter.RToe, "Bone_032");

        // Left Arm
        map.Add(desiredCharacter.LClavicle, "Bone_003");
        map.Add(desiredCharacter.LShoulder, "Bone_005");
        map.Add(desiredCharacter.LForearm, "Bone_006");
        map.Add(desiredCharacter.LHand, "Bone_007");

        // Right Arm
        map.Add(desiredCharacter.RClavicle, "Bone_010");
        map.Add(desiredCharacter.RShoulder, "Bone_012");
        map.Add(desiredCharacter.RForearm, "Bone_013");
        map.Add(desiredCharacter.RHand, "Bone_014");

        return new BoneMapping(desiredCharacter, availableCharacter, map);
    }

    public static BoneMapping
        CreateDefaultMapping(Character3D desiredCharacter, Character3D availableCharacter)
    {
        // Follows the same rules as CreateNamedMapping, using "Bip001" names and a bone named
        // "root" for the root.
        if (availableCharacter.IsCompatible(desiredCharacter))
            return null;

        Dictionary<Bone3D, string> map = new Dictionary<Bone3D, string>();

        map.Add(desiredCharacter.Root, "root");
        map.Add(desiredCharacter.MiddleSpine, "spine");
        map.Add(desiredCharacter.Chest, "spine_1");
        map.Add(desiredCharacter.Neck, "neck");
        map.Add(desiredCharacter.Head, "Bip001-Head");

        // Right Arm
        map.Add(desiredCharacter.RClavicle, "Bip001-R-Clavicle");
        map.Add(desiredCharacter.RShoulder, "Bip001-R-UpperArm");
        map.Add(desiredCharacter.RForearm, "Bip001-R-Forearm");
        map.Add(desiredCharacter.RHand, "Bip001-R-Hand");

        // Left Arm
        map.Add(desiredCharacter.LClavicle, "Bip001-L-Clavicle");
        map.Add(desiredCharacter.LShoulder, "Bip001-L-UpperArm");
        map.Add(desiredCharacter.LForearm, "Bip001-L-Forearm");
        map.Add(desiredCharacter.LHand, "Bip001-L-Hand");

        // Right Foot
        map.Add(desiredCharacter.RThigh, "Bip001-R-Thigh");
        map.Add(desiredCharacter.RShin, "Bip001-R-Calf");
        map.Add(desiredCharacter.RFoot, "Bip001-R-Foot");
        map.Add(desiredCharacter.RToe, "Bip001-R-Toe0");

        // Left Foot
        map.Add(desiredCharacter.LThigh, "Bip001-L-Thigh");
        map.Add(desiredCharacter.LShin, "Bip001-L-Calf");
        map.Add(desiredCharacter.LFoot, "Bip001-L-Foot");
        map.Add(desiredCharacter.LToe, "Bip001-L-Toe0");

        return new BoneMapping(desiredCharacter, availableCharacter, map);
    }
}
