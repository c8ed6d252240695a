/*
 * Reads an FBX scene and turns it into a Character3D: a bone hierarchy, a bind pose, skinned mesh
 * tracks and, when the scene has animation, one pose per frame. LoadFromFile drives the whole
 * path: it cleans node transforms, writes the default pose onto the nodes, converts skeleton nodes
 * to bones, bakes each mesh vertex into object space, then samples the last animation. The helpers
 * share the bonesOrdered list and bones dictionary built during bone conversion, so that step must
 * run before mesh and animation loading. Positions and translations are multiplied by the import
 * scale; rotations are not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Fbx;

/// <summary>
/// Imports a character, its meshes and its animation from an FBX file.
/// </summary>
public sealed class FbxCharacterImporter : ImporterBase
{
    public FbxCharacterImporter()
    {
        scale = BvhCharacterLoader.importScale;
    }

    /// <summary>
    /// Skeleton nodes in the same depth-first order as the character's bone list, so
    /// bonesOrdered[i] is the node for Bones[i].
    /// </summary>
    List<Node> bonesOrdered;
    /// <summary>
    /// Maps each skeleton node to its bone; GetBoneIndex uses it to resolve skin influences,
    /// falling back to ancestors for nodes not in it.
    /// </summary>
    Dictionary<Node, Bone3D> bones;
    private Texture2D defaultTexture;
    /// <summary>
    /// Import scale applied to vertex positions, bone offsets and root translations, taken from the
    /// same setting the BVH loader uses.
    /// </summary>
    float scale;

    /// <summary>
    /// Rotations closer than 0.01 degrees to identity are snapped to identity by SanitizeRotation;
    /// the threshold is stored in radians.
    /// </summary>
    static readonly float quaternionThreshold = MathHelper.ToRadians(0.01f);
    /// <summary>
    /// Maximum Euclidean distance from (1,1,1) for a scale to be snapped to exactly one.
    /// </summary>
    static readonly float vec3Threshold = 0.0001f;

    public override void LoadFromFile(string filename, GraphicsDevice graphicsDevice)
    {
        zalleLixFbxScene importer = new zalleLixFbxScene(filename);

        // snap near-identity rotations and near-unit scales
        for (int i = 0; i < importer.NodeArray.Length; i++)
        {
            // Both the initial and the current transform of every node are cleaned, so tiny float
            // noise does not show up as non-identity rotations or scales.
            RotateConversion(importer.NodeArray[i]);
        }

        // compute bind pose
        for (int i = 0; i < importer.DefaultPose.NodeAnimations.Length; i++)
        {
            // Frame 0 of the default pose becomes each node's rest transform; the GlobalTransform
            // set here is what GetTransformForNode returns later, so this loop must run before
            // bones and meshes are converted.
            NodeAnimation a = importer.DefaultPose.NodeAnimations[i];
            Node b = a.Node;
            b.Rotation = SanitizeRotation(a.Rotations[0]);
            b.Translation = a.Translations[0];
            b.Scale = SanitizeScale(a.Scales[0]);
            b.GlobalTransform = a.GlobalTransforms[0];
        }

        // Created before the mesh pass, which falls back to it for any mesh left without a
        // texture.
        this.defaultTexture = CreateDefaultTexture(graphicsDevice);


        // convert to native skeleton format
        bonesOrdered = new List<Node>();
        bones = new Dictionary<Node, Bone3D>();
        SetCharacter(new Character3D());

        // The first skeleton node in depth-first order is the skeleton root; if none is marked,
        // the scene root is forced to be one, so at least one bone exists and bonesOrdered[0] is
        // valid below.
        Node charNode = GetCharacterNode(importer.RootNode);
        if (charNode == null)
        {
            importer.RootNode.IsSkeleton = true;
            charNode = importer.RootNode;
        }
        // Fills Bones, bonesOrdered and bones together, giving each bone its index in pre-order so
        // parents precede children.
        GetCharacter().Root = RecursiveConvertBones(charNode);
        GetCharacter().BindPose = new Pose3D(GetCharacter().Bones.Count);
        GetCharacter().BindPose.SetRotationsToIdentity();
        for (int i = 0; i < GetCharacter().Bones.Count; i++)
        {
            Node node = bonesOrdered[i];

            // Bind rotations are local to the parent bone and are normalized so later quaternion
            // math works on unit quaternions.
            GetCharacter().BindPose.Rotations[i] = node.Rotation;
            GetCharacter().BindPose.Rotations[i].Normalize();
        }

        // special case, use root transform rotation
        GetCharacter().BindPose.Rotations[0] = GetWorldSpaceRotationForNode(bonesOrdered[0]);
        GetCharacter().BindPose.Rotations[0].Normalize();
        // The root's translation comes from its global transform, so offsets from non-skeleton
        // ancestors are included, and is then multiplied by the import scale.
        Matrix m = GetTransformForNode(bonesOrdered[0]);
        GetCharacter().BindPose.Translation = scale * m.Translation;
        GetCharacter().DefaultBindPoseTranslation = GetCharacter().BindPose.Translation;


        for (int i = 0; i < GetCharacter().Bones.Count; i++)
        {
            // Each bone's limit orientation starts at its bind rotation, the root's being the
            // world-space one set above.
            GetCharacter().Bones[i].Limit.Orientation = GetCharacter().BindPose.Rotations[i];
        }


         // Meshes are converted after the skeleton because vertex skinning looks up bone indices
         // in bones; the whole scene is walked from the root, not just from the skeleton node.
         RecursiveAddMeshes(importer.RootNode, graphicsDevice, filename);
        Load(importer);
         // When Load produced no poses, a single clone of the bind pose becomes the only frame.
         if (GetPoses() == null || GetPoses().Length == 0)
        {
            // it is not a motion capture, so it's an avatar.
            SetPoses(new Pose3D[1]);
            GetPoses()[0] = GetCharacter().BindPose.Clone();
        }
         // The current pose is a clone, so editing it does not change the stored first frame.
         GetCharacter().CurrentPose = GetPoses()[0].Clone();

         GetCharacter().OpaqueImporterData = importer;
    }

    void RotateConversion(Node n)
    {
        n.InitialRotation = SanitizeRotation(n.InitialRotation);
        n.InitialScale = SanitizeScale(n.InitialScale);

        n.Rotation = SanitizeRotation(n.Rotation);
        n.Scale = SanitizeScale(n.Scale);
    }

    /// <summary>
    /// Builds one pose per frame from the last animation in the scene; does nothing when there are
    /// no animations.
    /// </summary>
    void Load(zalleLixFbxScene importer)
    {
        if (importer.Animations.Count > 0)
        {
            // compute motion capture
            Vector3 rootPos = Vector3.Zero;
            Quaternion globalRot = Quaternion.Identity;
            Vector3 globalScale = Vector3.One;
            // When the skeleton root has a parent outside the skeleton, that parent's world
            // translation, rotation and scale are folded into every root translation and root
            // rotation; otherwise they stay zero, identity and one.
            if (bonesOrdered[0].Parent != null)
            {
                rootPos = GetTransformForNode(bonesOrdered[0].Parent).Translation;
                globalRot = GetWorldSpaceRotationForNode(bonesOrdered[0].Parent);
                globalRot.Normalize();
                globalScale = GetScaleForTransform(GetTransformForNode(bonesOrdered[0].Parent));
            }

            // Only the last animation is used, and its frame count comes from the first node
            // animation's rotation array, so every node animation read below must have at least
            // that many keys.
            Animation a = importer.Animations[importer.Animations.Count - 1];
            SetFrameInterval(importer.TimePerFrame);

            SetPoses(new Pose3D[a.NodeAnimations[0].Rotations.Length]);
            for (int i = 0; i < GetPoses().Length; i++)
            {
                Pose3D p = new Pose3D(GetCharacter().Bones.Count);
                // Node animations are indexed by the node's Index, not by bone index, so the root
                // bone's node is looked up through bonesOrdered[0].
                NodeAnimation n = a.NodeAnimations[bonesOrdered[0].Index];
                Vector3 trans = n.Translations[i];
                // A root translation of (1,0,0) with node scale (2,2,2) and parent scale one
                // becomes (2,0,0), is then rotated by the parent's world rotation, offset by the
                // parent's world position and finally multiplied by the import scale.
                trans *= n.Scales[i];
                trans *= globalScale;
                p.Translation = rootPos + Vector3.Transform(trans, globalRot);
                p.Translation *= scale;

                for (int j = 0; j < GetCharacter().Bones.Count; j++)
                {
                    int idx = bonesOrdered[j].Index;
                    NodeAnimation n2 = a.NodeAnimations[idx];

                    // The sanitized rotation is written back into the animation data itself, so
                    // the scene stored on the character afterwards holds the cleaned values.
                    n2.Rotations[i] = SanitizeRotation(n2.Rotations[i]);

                    p.Rotations[j] = n2.Rotations[i];
                    p.Rotations[j].Normalize();


                    p.Rotations[j] = SanitizeRotation(p.Rotations[j]);
                }

                // special case, use the root transform
                p.Rotations[0] = globalRot * p.Rotations[0];
                // The root rotation is left-multiplied by the parent's world rotation, matching
                // the world-space root rotation used for the bind pose.
                p.Rotations[0].Normalize();


                GetPoses()[i] = p;
            }
        }

    }

    // make skin verts in skeleton local space
    private void RecursiveAddMeshes(Node n, GraphicsDevice graphicsDevice, string filename)
    {
        // Each node with a mesh becomes one Bone track; nodes without meshes are only traversed
        // for their children.
        if (n.Mesh != null)
        {
            Bone model = new Bone();
            model.CullMode = CullMode.None;
            model.Name = n.Name;

            // isn't stored this way in fbx
            if (n.Mesh.BlendWeights != null)
            {
                // Influences are sorted per control point in place, heaviest first, so GetIndices
                // and GetWeights keep the four strongest.
                for (int i = 0; i < n.Mesh.BlendIndices.Length; i++)
                {
                    SortBlendVerts(n.Mesh.BlendIndices[i], n.Mesh.BlendWeights[i]);
                }
            }

            // Each polygon is fan-triangulated, so an n-sided polygon gives n-2 triangles; a quad
            // gives 2 triangles and 6 vertices.
            int numTris = 0;
            for (int i = 0; i < n.Mesh.Polygons.Length; i++)
            {
                numTris += n.Mesh.Polygons[i].Length - 2;
            }

            model.ImportedVertices = new ImportedSkinnedVertex[numTris * 3];
            int pos = 0;
            int vertexPos = 0;
            for (int i = 0; i < n.Mesh.Polygons.Length; i++)
            {
                int scr0 = 1;
                int scr1 = 2;

                // Fan triangles share corner 0: for a pentagon they are (0,1,2), (0,2,3) and
                // (0,3,4), which is what advancing scr0 and scr1 together produces.
                for (int j = 0; j < n.Mesh.Polygons[i].Length - 2; j++)
                {
                    model.ImportedVertices[vertexPos++] = CreateVertex(n, i, 0);
                    model.ImportedVertices[vertexPos++] = CreateVertex(n, i, scr0++);
                    model.ImportedVertices[vertexPos++] = CreateVertex(n, i, scr1++);
                    pos++;
                }
            }

            RaiseRefreshIfDue();

            string texFile = n.Mesh.DiffuseTextureFilePath;
            // Relative texture paths are resolved against the FBX file's folder; absolute ones are
            // loaded as given.
            if (n.Mesh.DiffuseTextureFilePath != null)
            {
                if (Path.IsPathRooted(texFile))
                {
                    model.Texture = LoadTexture(graphicsDevice, texFile);
                }
                else
                {
                    texFile = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + texFile;
                    model.Texture = LoadTexture(graphicsDevice, texFile);
                }
            }

            if (model.Texture == null)
            {
                model.Texture = defaultTexture;
            }

            // A mesh is kept only with more than three vertices, so a single triangle is dropped;
            // the track list is created on first use.
            if ((model.ImportedVertices != null) && (model.ImportedVertices.Length > 3))
            {
                if (GetTracks() == null)
                {
                    SetTracks(new List<Bone>());
                }
                GetTracks().Add(model);
            }

            RaiseRefreshIfDue();
        }

        // Recursion covers the whole subtree, so meshes nested under other meshes or bones are
        // found too.
        foreach (Node child in n.Children)
        {
            RecursiveAddMeshes(child, graphicsDevice, filename);
        }
    }

    // sort influences by descending weight
    static void SortBlendVerts(Node[] nodes, float[] weights)
    {
        // Array.Sort orders weights ascending and moves nodes in step; reversing both arrays gives
        // descending order with pairs kept together, e.g. weights (0.2,0.7,0.1) become
        // (0.7,0.2,0.1).
        Array.Sort<float, Node>(weights, nodes);
        Array.Reverse(weights);
        Array.Reverse(nodes);
    }

    /// <summary>
    /// Packs the bone indices of the first four influences; missing slots repeat the previous
    /// index, e.g. bones 3 and 7 give (3,7,7,7), and no influences give all zeros.
    /// </summary>
    HalfVector4 GetIndices(Node[] nodes)
    {
        int index = 0;

        int idx0 = index >= nodes.Length ? 0 : GetBoneIndex(nodes[index++]);
        int idx1 = index < nodes.Length ? GetBoneIndex(nodes[index++]) : idx0;
        int idx2 = index < nodes.Length ? GetBoneIndex(nodes[index++]) : idx1;
        int idx3 = index < nodes.Length ? GetBoneIndex(nodes[index++]) : idx2;
        return new HalfVector4(idx0, idx1, idx2, idx3);
    }



    /// <summary>
    /// Resolves a node to a bone index by walking up its parents until one is a converted bone; a
    /// node with no bone ancestor maps to bone 0, the root.
    /// </summary>
    int GetBoneIndex(Node n)
    {
        if (bones.ContainsKey(n))
        {
            return bones[n].Index;
        }
        if (n.Parent != null)
        {
            return GetBoneIndex(n.Parent);
        }
        return 0;
    }

    /// <summary>
    /// Keeps the first four weights and rescales them to sum to one, e.g. 0.5 and 0.3 become 0.625
    /// and 0.375; an empty or all-zero array yields zero weights instead of dividing by zero.
    /// </summary>
    static HalfVector4 GetWeights(float[] weights)
    {
        int index = 0;
        float first = index >= weights.Length ? 0 : weights[index++];
        float second = index < weights.Length ? weights[index++] : 0;
        float third = index < weights.Length ? weights[index++] : 0;
        float fourth = index < weights.Length ? weights[index++] : 0;

        float sumall = first + second + third + fourth;
        Vector4 vec;

        if (sumall > 0)
        {
            vec = new Vector4(first / sumall,
                second / sumall,
                third / sumall,
                fourth / sumall);
        }
        else
        {
            vec = Vector4.Zero;
        }

        return new HalfVector4(vec);
    }

    /// <summary>
    /// Builds the render vertex for corner j of polygon i: position and skinning come from the
    /// control point, while normal and UV are per polygon corner.
    /// </summary>
    ImportedSkinnedVertex CreateVertex(Node n, int i, int j)
    {
        int idx = n.Mesh.Polygons[i][j];
        Vector3 normal = n.Mesh.Normals[i][j];
        ImportedSkinnedVertex v = ConvertVert(n, idx, normal);
        v.TextureCoordinate = n.Mesh.UVs[i][j];
        // V is flipped, e.g. 0.25 becomes 0.75, converting from a bottom-up to a top-down texture
        // V convention.
        v.TextureCoordinate.Y = 1.0f - v.TextureCoordinate.Y;

        VertexCorrector(ref v.Position);

        return v;
    }

    /// <summary>
    /// Grows the character's bounding box to include the finished, scaled vertex position.
    /// </summary>
    void VertexCorrector(ref Vector3 position)
    {
        GetCharacter().UpdateBoundingBox(ref position);
    }

    // from bone local to object space for a bone vertex model
    ImportedSkinnedVertex ConvertVert(Node n, int idx, Vector3 normal)
    {
        ImportedSkinnedVertex vert = new ImportedSkinnedVertex();
        vert.Position = n.Mesh.Positions[idx];
        vert.Normal = normal;

        // Skinned vertices are blended into object space from their bone influences; unskinned
        // ones are rigidly bound with weight one to the nearest bone at or above their own node.
        if (n.Mesh.BlendWeights != null)
        {
            vert = ConvertBoneVert(vert, n.Mesh.BlendIndices[idx], n.Mesh.BlendWeights[idx], n);
            vert.BlendIdices = GetIndices(n.Mesh.BlendIndices[idx]);
            vert.BlendWeight = GetWeights(n.Mesh.BlendWeights[idx]);
        }
        else
        {
            vert.BlendIdices = new HalfVector4(GetBoneIndex(n), 0, 0, 0);
            vert.BlendWeight = new HalfVector4(1.0f, 0, 0, 0);
            // The geometry transform applies first, then the node's global transform; for the
            // normal the translation is zeroed so only rotation and scale apply.
            Matrix mat = n.GeometryTransform * GetTransformForNode(n);
            vert.Position = Vector3.Transform(vert.Position, mat);
            mat.Translation = Vector3.Zero;
            vert.Normal = Vector3.Transform(vert.Normal, mat);
        }
        vert.Position = vert.Position * scale;

        return vert;
    }

    /// <summary>
    /// Computes the weighted average of the vertex transformed by each influence, using all
    /// influences, not only the four kept for rendering.
    /// </summary>
    ImportedSkinnedVertex ConvertBoneVert(ImportedSkinnedVertex vert, Node[] nodes,
        float[] weights, Node n)
    {
        Vector3 Position = new Vector3();
        Vector3 Normal = new Vector3();
        float total = 0;
        for (int i = 0; i < nodes.Length; i++)
        {
            // Per influence, the row-vector chain applies the geometry transform, then the
            // cluster's transform matrix, then the inverse of its link matrix, then the bone
            // node's global transform.
            Matrix mat2 = n.Mesh.TransformMatrix[nodes[i]] * Matrix.Invert(n.Mesh.TransformLinkMatrix[nodes[i]]);
            Matrix mat = GetTransformForNode(nodes[i]);
            Matrix compmat = n.GeometryTransform*mat2 * mat;
            Position += weights[i] * Vector3.Transform(vert.Position, compmat);

            compmat.Translation = Vector3.Zero;
            Normal += weights[i] * Vector3.Transform(vert.Normal, compmat);

            total += weights[i];
        }
        // When the weights sum to zero, or there are none, position and normal stay zero;
        // otherwise dividing by the total normalizes weights that don't sum to one.
        if (total > 0)
        {
            Position /= total;
            Normal /= total;
        }

        vert.Position = Position;
        vert.Normal = Normal;
        return vert;
    }

    /// <summary>
    /// Picks how bones of dst are matched to this character's bones; the first matching case wins.
    /// </summary>
    public override BoneMapping CreateBoneMapping(Character3D dst)
    {
        // Compatible skeletons are mapped index by index, dst bone i taking the name of source
        // bone i; null is returned when no mesh tracks were imported.
        if (GetCharacter().IsCompatible(dst))
        {
            if (GetTracks() != null)
            {
                Dictionary<Bone3D, string> mapping = new Dictionary<Bone3D, string>();

                for (int i = 0; i < dst.Bones.Count; i++)
                {
                    mapping.Add(dst.Bones[i], GetCharacter().Bones[i].Name);
                }

                return new BoneMapping(dst, GetCharacter(), mapping);
            }
            return null;
        }
        else if (HasBone(StringLookup.LoadString(-1634215658)))
        {
            // Otherwise the presence of particular bone names selects a naming-convention mapping,
            // checked in a fixed order.
            return BoneMapping.CreateSkinMapping(dst, GetCharacter());
        }
        else if (HasBone(StringLookup.LoadString(-1634209934)))
        {
            return new BoneNameMap2(dst, GetCharacter());
        }
        else if (HasBone(StringLookup.LoadString(-1634215581)) && HasBone(StringLookup.LoadString(-1634215575)))
        {
            return BoneMapping.CreateMixamoMapping(dst, GetCharacter());
        }
        else if (HasBone(StringLookup.LoadString(-1634215560)))
        {
            return BoneMapping.CreateCommunityMapping(dst, GetCharacter());
        }
        else
        {
            // When no known bone name is found, an empty mapping is returned rather than null.
            Dictionary<Bone3D, string> mapping = new Dictionary<Bone3D, string>();
            return new BoneMapping(dst, GetCharacter(), mapping);
        }
    }


    /// <summary>
    /// Converts a skeleton node and its skeleton descendants into bones in depth-first pre-order; a
    /// non-skeleton node returns null, so it and its whole subtree are left out.
    /// </summary>
    private Bone3D RecursiveConvertBones(Node n)
    {
        if (n.IsSkeleton)
        {
            Bone3D b = new Bone3D();
            // Only the text after the last colon is kept, e.g. "rig:Hips" becomes "Hips"; names
            // without a colon stay whole.
            string[] parts = n.Name.Split(':');
            if (parts.Length > 1)
            {
                b.Name = parts[parts.Length - 1];
            }
            else
            {
                b.Name = n.Name;
            }
            // Index equals the count before adding, so indices follow pre-order and match
            // positions in bonesOrdered.
            b.Index = GetCharacter().Bones.Count;
            b.Character = GetCharacter();
            if (GetCharacter().Bones.Count == 0)
            {
                b.DefaultOffset = Vector3.Zero;
            }
            else
            {

                // Non-root bones take their local translation, multiplied component-wise by the
                // scale part of their global transform and by the import scale.
                Matrix m = GetTransformForNode(n);
                Vector3 v = Vector3.One;
                Quaternion q;
                Vector3 t;
                m.Decompose(out v, out q, out t);

                b.DefaultOffset = scale * v * GetLocalTransform(n).Translation;
            }
            GetCharacter().Bones.Add(b);
            bonesOrdered.Add(n);
            bones.Add(n, b);
            foreach (Node child in n.Children)
            {
                Bone3D childBone = RecursiveConvertBones(child);
                if (childBone != null)
                {
                    childBone.Parent = b;
                    b.AddChild(childBone);
                }
            }
            return b;
        }
        return null;
    }

    /// <summary>
    /// Returns the first skeleton node found depth-first, or null when no node in the subtree is
    /// marked.
    /// </summary>
    Node GetCharacterNode(Node n)
    {
        if (n.IsSkeleton)
        {
            return n;
        }
        else
        {
            foreach (Node child in n.Children)
            {
                Node res = GetCharacterNode(child);
                if (res != null)
                {
                    return res;
                }
            }
        }
        return null;
    }

#region Math Util to convert from FBX into XNA
    Matrix GetTransformForNode(Node n)
    {
        return n.GlobalTransform;
    }

    /// <summary>
    /// Composes scale, then rotation, then translation, in row-vector order.
    /// </summary>
    Matrix GetLocalTransform(Node n)
    {
        n.Rotation.Normalize();
        Matrix mat = Matrix.CreateScale(n.Scale) * 
            Matrix.CreateFromQuaternion(n.Rotation) * Matrix.CreateTranslation(n.Translation);
        return mat;
    }

    /// <summary>
    /// Multiplies rotations from the topmost ancestor down to this node, so every ancestor,
    /// skeleton or not, contributes.
    /// </summary>
    Quaternion GetWorldSpaceRotationForNode(Node n)
    {
        if (n.Parent != null)
        {
            return GetWorldSpaceRotationForNode(n.Parent) * n.Rotation;
        }
        return n.Rotation;
    }

    /// <summary>
    /// Replaces a rotation that is almost the identity with the identity
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public static Quaternion SanitizeRotation(Quaternion o)
    {
        float diff = SplineSmoother.GetShortestAngleBetween(o, Quaternion.Identity);
        // A rotation exactly at the threshold angle is kept unchanged.
        if (diff < quaternionThreshold)
        {
            o = Quaternion.Identity;
        }

        return o;
    }

    /// <summary>
    /// Snaps a scale within 0.0001 of (1,1,1), measured as Euclidean distance, to exactly one;
    /// others pass unchanged.
    /// </summary>
    public static Vector3 SanitizeScale(Vector3 o)
    {
        float diff = (o - Vector3.One).Length();
        if (diff < vec3Threshold)
        {
            o = Vector3.One;
        }
        return o;
    }

    /// <summary>
    /// Returns the scale part of the decomposition; Decompose's first out argument is the scale
    /// even though it is named t here.
    /// </summary>
    private Vector3 GetScaleForTransform(Matrix matrix)
    {
        Quaternion q;
        Vector3 v, t;
        matrix.Decompose(out t, out q, out v);
        return t;
    }
#endregion
}
