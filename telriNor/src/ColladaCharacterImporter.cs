/*
 * Builds a Character3D from a COLLADA-style XML scene stream: it parses the document, reads scale
 * and up axis from the header, turns the skeleton subtree of the referenced scene into bones, and
 * indexes animation channels, samplers and sources from the libraries. It then loads image
 * textures, derives the bind pose, reads per-frame poses from matrix sources and builds skinned
 * and static meshes. m_nodes holds the scene nodes in the same order as Character.Bones, so bone i
 * and m_nodes[i] always describe the same joint. The unit scale and up-axis rotation chosen at the
 * start are applied to every position and root transform read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

/// <summary>
/// The lists and dictionaries below are only ever added to, never cleared, so whatever one
/// LoadFromStream call puts in them stays for any later call on the same instance.
/// </summary>
public sealed class ColladaCharacterImporter : ImporterBase
{
    /// <summary>
    /// Kept so LoadTextures and SetMeshTexture can create textures after the stream has been
    /// parsed.
    /// </summary>
    private Microsoft.Xna.Framework.Graphics.GraphicsDevice m_graphicsDevice;
    /// <summary>
    /// Set only by LoadFromFile; LoadTextures resolves relative image paths against it, and when it
    /// is null a relative path makes the Uri constructor throw.
    /// </summary>
    private string m_fullFileName;
    /// <summary>
    /// Kept after parsing because the texture, mesh and bone-mapping steps all read from the parsed
    /// document again.
    /// </summary>
    private Document m_collada;
    /// <summary>
    /// Created at the end of LoadTextures and given to every mesh that still has no texture once
    /// all meshes are built.
    /// </summary>
    private Microsoft.Xna.Framework.Graphics.Texture2D m_defaultTexture;
    /// <summary>
    /// Replaced by the header metadata when there is any; applied to vertex positions, bone offsets
    /// and root translations.
    /// </summary>
    private ScaleUnit m_lengthConverter = ScaleUnit.Identity;
    /// <summary>
    /// Stays identity for Y-up or unknown axes; otherwise it rotates the file's up axis onto +Y and
    /// is folded into the root rotation and root translation of every animated frame.
    /// </summary>
    private Microsoft.Xna.Framework.Quaternion m_orientation = Microsoft.Xna.Framework.Quaternion.Identity;
    /// <summary>
    /// Filled in the same pre-order walk that fills Character.Bones, so m_nodes[i] is the scene
    /// node of bone i; the bind pose and LoadAnimations both rely on this pairing.
    /// </summary>
    private readonly List<SceneNode> m_nodes = new List<SceneNode>();
    /// <summary>
    /// Lets skin joints and static-mesh nodes be turned into bone indices by FindBoneIndexForNode.
    /// </summary>
    private readonly Dictionary<SceneNode, telriNor.CharacterAnimation.Bone3D> m_nodeBoneIndex =
        new Dictionary<SceneNode, telriNor.CharacterAnimation.Bone3D>();
    /// <summary>
    /// Keyed by each channel's key; LoadAnimations looks a channel up by bone name, a separator
    /// string and the transform element's label. A later channel with the same key replaces an
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, KeyValueEntry> m_channels = new Dictionary<string, KeyValueEntry>();
    /// <summary>
    /// Keyed by name without the leading '#', matching how channel references are stripped before
    /// lookup.
    /// </summary>
    private readonly Dictionary<string, ItemGroup> m_samplers = new Dictionary<string, ItemGroup>();
    /// <summary>
    /// Keyed by name without '#'; input and output references from samplers are stripped the same
    /// way before lookup.
    /// </summary>
    private readonly Dictionary<string, ItemEntry> m_sources = new Dictionary<string, ItemEntry>();


    #region ImporterBase

    public override void LoadFromFile(string fileName, Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice)
    {
        // The full path has to be recorded before the base call, because texture loading during
        // the import resolves relative image paths against it.
        this.m_fullFileName = System.IO.Path.GetFullPath(fileName);
        base.LoadFromFile(fileName, graphicsDevice);
    }

    public override void LoadFromStream(System.IO.Stream fileStream, Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice)
    {
        // The finally block closes the stream and clears the static change hook on both success
        // and failure.
        try
        {
            this.m_graphicsDevice = graphicsDevice;
            // The hook is static, so while this import runs, any XmlDocumentBase change goes to
            // this instance's RaiseRefreshIfDue until the finally block resets it.
            XmlDocumentBase.Changed = this.RaiseRefreshIfDue;

            // The reader is closed as soon as the Document is built; everything after works on the
            // in-memory model.
            System.Xml.XmlReader reader = System.Xml.XmlReader.Create(fileStream);
            try
            {
                this.m_collada = new Document(reader);
            }
            finally
            {
                reader.Close();
            }

            // Without a header the defaults stay: no unit scaling and no up-axis rotation.
            if (this.m_collada.GetHeader() != null)
            {
                if (this.m_collada.GetHeader().GetMetadata() != null)
                {
                    this.m_lengthConverter = this.m_collada.GetHeader().GetMetadata();
                }
                telriNor.CharacterAnimation.ImportExport.ColladaObjectModel.ColladaUpAxis upAxis = this.m_collada.GetHeader().GetUpAxis();
                // Z_UP rotates -90° about X, taking (0,0,1) to (0,1,0); X_UP rotates +90° about Z,
                // taking (1,0,0) to (0,1,0). Either way the file's up direction ends on +Y.
                switch (upAxis)
                {
                    case telriNor.CharacterAnimation.ImportExport.ColladaObjectModel.ColladaUpAxis.Z_UP:
                        this.m_orientation = Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(Microsoft.Xna.Framework.Vector3.UnitX, -Microsoft.Xna.Framework.MathHelper.PiOver2);
                        this.m_orientation.Normalize();
                        break;
                    case telriNor.CharacterAnimation.ImportExport.ColladaObjectModel.ColladaUpAxis.X_UP:
                        this.m_orientation = Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(Microsoft.Xna.Framework.Vector3.UnitZ, Microsoft.Xna.Framework.MathHelper.PiOver2);
                        this.m_orientation.Normalize();
                        break;
                    default:
                        break;
                }
            }

            // The scene reference must be present and start with '#'; for example "#Scene1" gives
            // the id "Scene1", which is matched against the labels of the document's links.
            if (this.m_collada.GetOptions() == null)
            {
                throw new Exception(StringLookup.LoadString(-1634213375));
            }
            if (String.IsNullOrEmpty(this.m_collada.GetOptions().GetValue()) || this.m_collada.GetOptions().GetValue()[0] != '#')
            {
                throw new Exception(StringLookup.LoadString(-1634213259));
            }
            string sceneId = this.m_collada.GetOptions().GetValue().Substring(1);
            NodeGroup scene = null;
            // The first link whose label equals the id is used; later links with the same label
            // are ignored.
            foreach (NodeGroup v in this.m_collada.GetLinks())
            {
                if (v.GetLabel() == sceneId)
                {
                    scene = v;
                    break;
                }
            }
            if (scene == null)
            {
                throw new Exception(StringLookup.LoadString(-1634213185) + sceneId);
            }

            SceneNode skeletonNode = null;
            // Each top-level item is searched depth-first, and the first skeleton found ends the
            // search.
            foreach (SceneNode node in scene.GetItems())
            {
                skeletonNode = FindSkeletonNode(node);
                if (skeletonNode != null)
                {
                    break;
                }
            }
            // Without a labelled skeleton, the first top-level item is given the skeleton label so
            // RecursivelyCreateBoneFrom accepts it as the root; an empty item list makes the index
            // throw.
            if (skeletonNode == null)
            {
                scene.GetItems()[0].SetLabel(StringLookup.LoadString(-1634213894));
                skeletonNode = scene.GetItems()[0];
            }

            this.SetCharacter(new telriNor.CharacterAnimation.Character3D());

            // The root comes back null only if the start node lacks the skeleton label, so either
            // check failing aborts the import.
            this.GetCharacter().Root = this.RecursivelyCreateBoneFrom(skeletonNode);
            if (this.GetCharacter().Root == null || this.GetCharacter().Bones.Count == 0)
            {
                throw new Exception(StringLookup.LoadString(-1634213221));
            }

            // Libraries must be indexed before LoadAnimations, which resolves channels, samplers
            // and sources only through these dictionaries.
            this.ReadLibraries(this.m_collada.GetSections());

            this.RaiseRefreshIfDue();

            this.LoadTextures();

            this.RaiseRefreshIfDue();

            this.m_collada.Rebuild(scene);

            // The pose is sized to the bone count; every rotation is then overwritten from m_nodes
            // by matching index.
            this.GetCharacter().BindPose = new telriNor.CharacterAnimation.Pose3D(this.GetCharacter().Bones.Count);

            // スケルトンポーズを取り出す
            this.GetCharacter().BindPose.SetRotationsToIdentity();
            for (int i = 0; i < this.GetCharacter().Bones.Count; i++)
            {
                this.GetCharacter().BindPose.Rotations[i] = this.m_nodes[i].GetLocalRotation();
                this.GetCharacter().BindPose.Rotations[i].Normalize();
            }

            // モデル座標配置を取り出す
            this.GetCharacter().BindPose.Translation = this.m_lengthConverter.ScaleVector(this.m_nodes[0].GetWorldMatrix().Translation);
            // The root entry is replaced by the world rotation, and the translation above by the
            // scaled world translation, so transforms on nodes above the skeleton root are folded
            // into bone 0.
            this.GetCharacter().BindPose.Rotations[0] = this.m_nodes[0].GetWorldRotation();
            this.GetCharacter().BindPose.Rotations[0].Normalize();

            // Any failure while reading animation is swallowed; clearing the poses makes the
            // bind-pose fallback below apply instead.
            try
            {
                this.LoadAnimations();
            }
            catch
            {
                this.SetPoses(null);
            }

            this.RaiseRefreshIfDue();

            this.RecursivelyLoadMeshes(scene.GetItems());

            // With no animation frames the character gets one frame, a clone of the bind pose, and
            // the current pose is cloned separately so editing it leaves the bind pose unchanged.
            if (this.GetPoses() == null || this.GetPoses().Length == 0)
            {
                this.SetPoses(new telriNor.CharacterAnimation.Pose3D[1]);
                this.GetPoses()[0] = this.GetCharacter().BindPose.Clone();
                this.GetCharacter().CurrentPose = this.GetCharacter().BindPose.Clone();
            }
            else
            {
                this.GetCharacter().CurrentPose = this.GetPoses()[0].Clone();
            }
            this.GetCharacter().DefaultBindPoseTranslation = this.GetCharacter().BindPose.Translation;

            {
                for (int i = 0; i < this.GetCharacter().Bones.Count; i++)
                {
                    // Each bone's limit orientation starts from its bind rotation, so bone i uses
                    // BindPose.Rotations[i].
                    this.GetCharacter().Bones[i].Limit.Orientation = this.GetCharacter().BindPose.Rotations[i];
                }

                if (this.GetTracks() != null)
                {
                    // Meshes whose material had neither a texture nor a tint color get the default
                    // texture created in LoadTextures.
                    foreach (Bone mesh in this.GetTracks())
                    {
                        if (mesh.Texture == null)
                        {
                            mesh.Texture = m_defaultTexture;
                        }
                    }
                }
            }

        }
        finally
        {
            // The stream is always closed here, so callers must not use it after this method
            // returns or throws.
            fileStream.Close();
            XmlDocumentBase.Changed = null;
        }
    }

    /// <summary>
    /// For each bone and each transform element on its node, a channel named after bone and element
    /// is resolved to its sampler and to that sampler's input (key times) and output (matrices)
    /// sources. The first resolved input fixes the frame count and frame interval, and every later
    /// input and output must have the same count. Each output is folded into that bone's rotation
    /// in every frame by LoadAnimation.
    /// </summary>
    private void LoadAnimations()
    {
        for (int boneIndex = 0; boneIndex < this.GetCharacter().Bones.Count; boneIndex++)
        {
            telriNor.CharacterAnimation.Bone3D bone = this.GetCharacter().Bones[boneIndex];
            if (this.m_nodes[boneIndex] == null)
            {
                continue;
            }
            for (int elementIndex = 0; elementIndex < this.m_nodes[boneIndex].GetElementCount(); elementIndex++)
            {
                MatrixNode element = this.m_nodes[boneIndex].GetElementAt(elementIndex);
                string target = bone.Name + StringLookup.LoadString(-1634213171) + element.GetLabel();
                // A bone element without a channel resets that bone to identity in every frame
                // that already exists; if no frames exist yet, LoadAnimation later creates them
                // with identity rotations anyway.
                if (!this.m_channels.ContainsKey(target))
                {
                    if (this.GetPoses() != null)
                    {
                        for (int i = 0; i < this.GetPoses().Length; i++)
                        {
                            this.GetPoses()[i].Rotations[boneIndex] = Microsoft.Xna.Framework.Quaternion.Identity;
                        }
                    }
                    continue;
                }

                KeyValueEntry channel = this.m_channels[target];
                if (String.IsNullOrEmpty(channel.GetValue()) || channel.GetValue()[0] != '#')
                {
                    throw new Exception(StringLookup.LoadString(-1634213163) + target);
                }
                string samplerId = channel.GetValue().Substring(1);
                if (!this.m_samplers.ContainsKey(samplerId))
                {
                    throw new Exception(StringLookup.LoadString(-1634210531) + samplerId);
                }
                ItemGroup sampler = this.m_samplers[samplerId];
                string inputId = null;
                string outputId = null;
                foreach (NameValuePair input in sampler.GetItems())
                {
                    string semantic = input.GetName();
                    if (semantic == null)
                    {
                        continue;
                    }
                    if (semantic == StringLookup.LoadString(-1634213118))
                    {
                        inputId = input.GetValue();
                    }
                    else if (semantic == StringLookup.LoadString(-1634213023))
                    {
                        outputId = input.GetValue();
                    }
                }

                if (String.IsNullOrEmpty(inputId) || inputId[0] != '#')
                {
                    throw new Exception(StringLookup.LoadString(-1634210492) + samplerId);
                }
                inputId = inputId.Substring(1);
                if (!this.m_sources.ContainsKey(inputId))
                {
                    throw new Exception(StringLookup.LoadString(-1634210432) + inputId);
                }
                ItemEntry inputSrc = this.m_sources[inputId];
                // Key times must be a single-value source with at least two keys and exactly
                // GetCount values in its body.
                if (inputSrc.GetHeader() == null ||
                    inputSrc.GetBody() == null ||
                    inputSrc.GetHeader().GetStride() != 1 ||
                    inputSrc.GetHeader().GetChannels().Count != 1 ||
                    inputSrc.GetHeader().GetChannels()[0].GetName() != StringLookup.LoadString(-1634215464) ||
                    inputSrc.GetHeader().GetCount() < 2 ||
                    inputSrc.GetBody().GetCount() != inputSrc.GetHeader().GetCount())
                {
                    throw new NotSupportedException(StringLookup.LoadString(-1634210328) + inputId);
                }
                // Only the first two key times are read: keys at 0.0 and 0.0333 give an interval
                // of about 33 ms for every frame.
                if (this.GetPoses() == null)
                {
                    this.SetPoses(new telriNor.CharacterAnimation.Pose3D[inputSrc.GetHeader().GetCount()]);
                    float[] times = inputSrc.GetBody().ToArray();
                    this.SetFrameInterval(TimeSpan.FromSeconds(times[1] - times[0]));
                }
                else if (this.GetPoses().Length != inputSrc.GetHeader().GetCount())
                {
                    throw new Exception(StringLookup.LoadString(-1634210778) + inputId);
                }

                if (String.IsNullOrEmpty(outputId) || outputId[0] != '#')
                {
                    throw new Exception(StringLookup.LoadString(-1634210492) + samplerId);
                }
                outputId = outputId.Substring(1);
                if (!this.m_sources.ContainsKey(outputId))
                {
                    throw new Exception(StringLookup.LoadString(-1634210432) + outputId);
                }
                ItemEntry outputSrc = this.m_sources[outputId];
                // Stride 16 means one 4×4 matrix per key, so 30 keys need a body of exactly 480
                // floats.
                if (outputSrc.GetHeader() == null ||
                    outputSrc.GetBody() == null ||
                    outputSrc.GetHeader().GetStride() != 16 ||
                    outputSrc.GetHeader().GetChannels().Count != 1 ||
                    outputSrc.GetHeader().GetChannels()[0].GetName() != StringLookup.LoadString(-1634215892) ||
                    outputSrc.GetBody().GetCount() != outputSrc.GetHeader().GetCount() * outputSrc.GetHeader().GetStride())
                {
                    throw new NotSupportedException(StringLookup.LoadString(-1634210805) + outputId);
                }
                if (outputSrc.GetHeader().GetCount() != this.GetPoses().Length)
                {
                    throw new Exception(StringLookup.LoadString(-1634210696) + outputId);
                }

                // Channel 0 of the source is read, whose offset from GetInputOffset is always 0.
                this.LoadAnimation(outputSrc, 0, bone);
            }
        }
    }

    /// <summary>
    /// Sums the key-type values of the channels before channel i to give its offset inside one
    /// stride; i = 0 gives 0, and an i past the channel count stops at the last channel.
    /// </summary>
    private int GetInputOffset(AnimationClip src, int i)
    {
        int result = 0;
        for (int j = 0; j < i && j < src.GetChannels().Count; j++)
        {
            result += src.GetChannels()[j].GetKeyType();
        }
        return result;
    }

    /// <summary>
    /// Reads one matrix per frame starting at frame × stride + offset; with stride 16, frame 3
    /// starts at float 48. Each matrix is decomposed, its scale must be within Epsilon of (1,1,1),
    /// and its rotation is multiplied onto the bone's rotation for that frame. For the root bone
    /// the up-axis rotation is applied on top, and the frame's translation is set from the matrix's
    /// scaled and rotated translation.
    /// </summary>
    private void LoadAnimation(ItemEntry src, int index, telriNor.CharacterAnimation.Bone3D bone)
    {
        if (src.GetHeader() == null ||
            src.GetBody() == null ||
            src.GetHeader().GetStride() < 16 ||
            src.GetHeader().GetChannels().Count < 1 ||
            src.GetHeader().GetChannels()[index].GetName() != StringLookup.LoadString(-1634215892) ||
            src.GetBody().GetCount() != src.GetHeader().GetCount() * src.GetHeader().GetStride())
        {
            throw new NotSupportedException(StringLookup.LoadString(-1634210646));
        }

        int inputOffset = GetInputOffset(src.GetHeader(), index);
        if (src.GetHeader().GetCount() != this.GetPoses().Length)
        {
            throw new Exception(StringLookup.LoadString(-1634210670));
        }

        for (int i = 0; i < this.GetPoses().Length; i++)
        {
            Microsoft.Xna.Framework.Matrix m = src.GetBody().ReadMatrix(i * src.GetHeader().GetStride() + inputOffset);

            // The pose array from LoadAnimations starts with null entries; the first animated bone
            // creates each frame with identity rotations.
            if (this.GetPoses()[i] == null)
            {
                this.GetPoses()[i] = new telriNor.CharacterAnimation.Pose3D(this.GetCharacter().Bones.Count);
                this.GetPoses()[i].SetRotationsToIdentity();
            }

            Microsoft.Xna.Framework.Vector3 s, t;
            Microsoft.Xna.Framework.Quaternion q;
            bool ret = m.Decompose(out s, out q, out t);
            if (!ret)
            {
                throw new Exception(StringLookup.LoadString(-1634210561));
            }
            // The check is on the length of the difference: a scale of (1,1,1.01) differs by 0.01,
            // which is compared against Epsilon.
            if ((s - Microsoft.Xna.Framework.Vector3.One).Length() > VectorMath.Epsilon)
            {
                throw new Exception(StringLookup.LoadString(-1634209995));
            }
            if (NumericChecks.IsDegenerate(q))
            {
                q = Microsoft.Xna.Framework.Quaternion.Identity;
            }
            q.Normalize();
            // Multiplying rather than assigning lets several animated elements on one bone
            // combine; the element read later goes on the left.
            this.GetPoses()[i].Rotations[bone.Index] = q * this.GetPoses()[i].Rotations[bone.Index];
            if (bone == this.GetCharacter().Root)
            {
                this.GetPoses()[i].Rotations[bone.Index] = this.m_orientation * this.GetPoses()[i].Rotations[bone.Index];

                // Only the root carries a translation; the last animated root element read sets
                // it.
                this.GetPoses()[i].Translation = TransformUnitsAndUpAxis(ref t);
            }
        }
    }

    /// <summary>
    /// Each image path is unescaped, resolved against the imported file's path when it is relative,
    /// and loaded only when it resolves to a local file; other images keep whatever texture they
    /// already had.
    /// </summary>
    private void LoadTextures()
    {
        foreach (ContentEntry image in this.m_collada.GetMarkers())
        {
            string path = image.GetPayload().GetPath();
            Uri uri = new Uri(Uri.UnescapeDataString(path), UriKind.RelativeOrAbsolute);
            if (!uri.IsAbsoluteUri)
            {
                Uri baseUri = new Uri(this.m_fullFileName);
                uri = new Uri(baseUri, uri);
            }
            if (uri.IsFile)
            {
                image.Texture = this.LoadTexture(this.m_graphicsDevice, uri.LocalPath);
            }
            this.RaiseRefreshIfDue();
        }
        // The default texture is made after all images have been read.
        this.m_defaultTexture = this.CreateDefaultTexture(this.m_graphicsDevice);
    }

    /// <summary>
    /// Walks the scene depth-first. Controller instances become skinned meshes and geometry
    /// instances become rigidly bound meshes, and a node's own meshes are read before its
    /// children's.
    /// </summary>
    private void RecursivelyLoadMeshes(IList<SceneNode> nodes)
    {
        foreach (SceneNode node in nodes)
        {
            foreach (SpriteEntry instance in node.Attributes)
            {
                // Both branches read the controller exactly once, because the inner loop breaks
                // after its first item.
                if (instance.Items.Count > 0)
                {
                    foreach (TextValue item in instance.Items)
                    {
                        ModelEntry controller = this.m_collada.FindToken(instance.GetName());
                        ReadSkinnedMesh(controller);
                        break;
                    }
                }
                else
                {
                    ModelEntry controller = this.m_collada.FindToken(instance.GetName());
                    ReadSkinnedMesh(controller);
                }
            }
            foreach (ClipDocument geometryInstance in node.Annotations)
            {
                ContentReference geometry = ContentReference.FindByLabel(this.m_collada.GetFragments(), geometryInstance.GetCategory());
                ReadClassicMesh(geometry, node);
            }
            RecursivelyLoadMeshes(node.GetChildren());
        }
    }

    private void UpdateBoundingBox(ref Microsoft.Xna.Framework.Vector3 position)
    {
        this.GetCharacter().UpdateBoundingBox(ref position);
    }

    private void ReadSkinnedMesh(ModelEntry controller)
    {
        // A controller without a model, or whose geometry cannot be found by label, adds no mesh
        // and raises no error.
        if (controller.Model == null)
        {
            return;
        }
        ContentReference geometry = ContentReference.FindByLabel(this.m_collada.GetFragments(), controller.Model.GetName());
        if (geometry == null)
        {
            return;
        }
        // Maps each skin joint index to a character bone index so per-vertex joint indices can be
        // remapped.
        int[] bindingMap = GetBindPoseIndex(controller.Model.Skeleton);
        foreach (ItemBase part in geometry.Parts.GetItems())
        {
            Bone mesh = new Bone();
            mesh.CullMode = Microsoft.Xna.Framework.Graphics.CullMode.CullClockwiseFace;
            // Unlike static geometry, skinned positions are only unit-scaled, with no node
            // transform applied.
            if (part.Vertices != null)
            {
                telriNor.CharacterAnimation.ImportedSkinnedVertex[] vertices = new telriNor.CharacterAnimation.ImportedSkinnedVertex[part.Vertices.Length];
                for (int vertIndex = 0; vertIndex < vertices.Length; vertIndex++)
                {
                    vertices[vertIndex].Position = this.m_lengthConverter.ScaleVector(part.Vertices[vertIndex].Position);
                    vertices[vertIndex].Normal = part.Vertices[vertIndex].Normal;
                    vertices[vertIndex].TextureCoordinate = part.Vertices[vertIndex].TextureCoordinate;
                    //上下反転しているようなので戻す
                    vertices[vertIndex].TextureCoordinate.Y = 1.0f - vertices[vertIndex].TextureCoordinate.Y;
                    vertices[vertIndex].BlendIdices = GetRemappedBlendIndices(part.BoneIndices[vertIndex], bindingMap);
                    vertices[vertIndex].BlendWeight = GetBlendWeights(part.BoneWeights[vertIndex]);
                    UpdateBoundingBox(ref vertices[vertIndex].Position);
                }
                mesh.ImportedVertices = vertices;
            }
            mesh.Name = controller.Model.GetName();
            SetMeshTexture(mesh, part.Root);
            // Parts with three or fewer vertices are dropped, so a single triangle never becomes a
            // mesh.
            if (mesh.ImportedVertices != null && mesh.ImportedVertices.Length > 3)
            {
                if (this.GetTracks() == null)
                {
                    this.SetTracks(new List<Bone>());
                }
                this.GetTracks().Add(mesh);
            }

            this.RaiseRefreshIfDue();
        }
    }

    /// <summary>
    /// Gives one entry per skin joint; a joint that is not itself a bone resolves to its nearest
    /// bone ancestor, or to bone 0.
    /// </summary>
    private int[] GetBindPoseIndex(SkinData skin)
    {
        int[] result = new int[skin.Joints.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = FindBoneIndexForNode(skin.Joints[i]);
        }
        return result;
    }

    private int FindBoneIndexForNode(SceneNode node)
    {
        // Climbs parents until a node maps to a bone; if no ancestor up to the top does, the
        // result is bone 0, the skeleton root.
        return this.m_nodeBoneIndex.ContainsKey(node) ? (this.m_nodeBoneIndex[node].Index) : (node.Parent == null ? 0 : FindBoneIndexForNode(node.Parent));
    }

    /// <summary>
    /// Static geometry is bound rigidly: each vertex gets the bone of the node, or of its nearest
    /// bone ancestor, with weight 1. The node's world matrix is applied to the vertices as they
    /// are read; the geometry itself, which other nodes may instance too, is left as it is.
    /// </summary>
    private void ReadClassicMesh(ContentReference geometry, SceneNode node)
    {
        int selfIndex = node == null ? 0 : FindBoneIndexForNode(node);
        Microsoft.Xna.Framework.Matrix world = node.GetWorldMatrix();
        // Normals take only the rotation and scale, as in ItemBase.TransformVertices.
        Microsoft.Xna.Framework.Matrix rotation = world;
        rotation.Translation = Microsoft.Xna.Framework.Vector3.Zero;
        foreach (ItemBase part in geometry.Parts.GetItems())
        {
            Bone mesh = new Bone();
            mesh.CullMode = Microsoft.Xna.Framework.Graphics.CullMode.CullClockwiseFace;
            if (part.Vertices != null)
            {
                telriNor.CharacterAnimation.ImportedSkinnedVertex[] vertices = new telriNor.CharacterAnimation.ImportedSkinnedVertex[part.Vertices.Length];
                for (int vertIndex = 0; vertIndex < vertices.Length; vertIndex++)
                {
                    // The node's world transform is applied first, then unit scaling, matching the
                    // order used for skinned positions.
                    vertices[vertIndex].Position = this.m_lengthConverter.ScaleVector(Microsoft.Xna.Framework.Vector3.Transform(part.Vertices[vertIndex].Position, world));
                    vertices[vertIndex].Normal = Microsoft.Xna.Framework.Vector3.Transform(part.Vertices[vertIndex].Normal, rotation);
                    vertices[vertIndex].TextureCoordinate = part.Vertices[vertIndex].TextureCoordinate;
                    //上下反転しているようなので戻す
                    vertices[vertIndex].TextureCoordinate.Y = 1.0f - vertices[vertIndex].TextureCoordinate.Y;
                    // Each vertex gets the node's bone as its one index with full weight, so the
                    // geometry follows that bone rigidly.
                    vertices[vertIndex].BlendIdices = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(selfIndex, 0, 0, 0);
                    vertices[vertIndex].BlendWeight = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(1, 0, 0, 0);
                    UpdateBoundingBox(ref vertices[vertIndex].Position);
                }
                mesh.ImportedVertices = vertices;
            }
            mesh.Name = geometry.GetLabel();
            SetMeshTexture(mesh, part.Root);
            // As with skinned meshes, parts with three or fewer vertices are dropped.
            if (mesh.ImportedVertices != null && mesh.ImportedVertices.Length > 3)
            {
                if (this.GetTracks() == null)
                {
                    this.SetTracks(new List<Bone>());
                }
                this.GetTracks().Add(mesh);
            }

            this.RaiseRefreshIfDue();
        }
    }

    private void SetMeshTexture(Bone mesh, ImageEntry material)
    {
        // A null material leaves the texture unset, so the mesh later receives the default
        // texture; a material without an image gets a solid texture of its tint color.
        if (material != null)
        {
            if (material.Texture != null)
            {
                mesh.Texture = material.Texture;
            }
            else
            {
                mesh.Texture = this.CreateSolidTexture(this.m_graphicsDevice, material.Tint);
            }
        }
    }

    /// <summary>
    /// Scales first, then rotates by the up-axis rotation; with Z_UP and a scale of 1, (0,0,2)
    /// becomes (0,2,0). The ref argument is read but never changed.
    /// </summary>
    private Microsoft.Xna.Framework.Vector3 TransformUnitsAndUpAxis(ref Microsoft.Xna.Framework.Vector3 vector)
    {
        Microsoft.Xna.Framework.Vector3 result = vector;
        result = this.m_lengthConverter.ScaleVector(result);

        result = Microsoft.Xna.Framework.Vector3.Transform(result, m_orientation);

        return result;
    }

    private SceneNode FindSkeletonNode(SceneNode node)
    {
        // A labelled node counts only if it has children; a labelled leaf is skipped and the
        // search goes on below and past it.
        if (node.GetLabel() == StringLookup.LoadString(-1634213894) && node.GetChildren().Count > 0)
        {
            return node;
        }

        foreach (SceneNode n in node.GetChildren())
        {
            SceneNode child = FindSkeletonNode(n);
            if (child != null)
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds bones in pre-order, so each bone's Index is its position in Bones and the root is 0.
    /// A child without the skeleton label returns null and is dropped together with its whole
    /// subtree, even if labelled nodes lie below it.
    /// </summary>
    private telriNor.CharacterAnimation.Bone3D RecursivelyCreateBoneFrom(SceneNode node)
    {
        if (node.GetLabel() != StringLookup.LoadString(-1634213894))
        {
            return null;
        }

        telriNor.CharacterAnimation.Bone3D bone = new telriNor.CharacterAnimation.Bone3D();
        bone.Name = node.GetKind();
        // The name falls back from Kind to Name to Tag, taking the first that is not null.
        if (bone.Name == null)
        {
            bone.Name = node.GetName();
        }
        if (bone.Name == null)
        {
            bone.Name = node.GetTag();
        }
        bone.Index = this.GetCharacter().Bones.Count;
        bone.Character = this.GetCharacter();

        if (this.GetCharacter().Bones.Count == 0)
        {
            bone.DefaultOffset = Microsoft.Xna.Framework.Vector3.Zero;
        }
        else
        {
            Microsoft.Xna.Framework.Vector3 s, t;
            Microsoft.Xna.Framework.Quaternion q;
            node.GetWorldMatrix().Decompose(out s, out q, out t);
            // The offset is the node's local translation, unit-scaled and multiplied componentwise
            // by the world scale; a world scale of (2,2,2) doubles it.
            bone.DefaultOffset = this.m_lengthConverter.ScaleVector(node.GetLocalMatrix().Translation) * s;
        }
        // All three additions happen together so m_nodes, Bones and m_nodeBoneIndex stay aligned
        // by index.
        this.m_nodes.Add(node);
        this.GetCharacter().Bones.Add(bone);
        this.m_nodeBoneIndex.Add(node, bone);

        foreach (SceneNode child_node in node.GetChildren())
        {
            telriNor.CharacterAnimation.Bone3D child = RecursivelyCreateBoneFrom(child_node);
            if (child != null)
            {
                child.Parent = bone;
                bone.AddChild(child);
            }
        }

        return bone;
    }

    /// <summary>
    /// Walks nested libraries depth-first; an entry whose key was already seen replaces the earlier
    /// one.
    /// </summary>
    private void ReadLibraries(IEnumerable<BoneNode> libraries)
    {
        foreach (BoneNode library in libraries)
        {
            foreach (KeyValueEntry channel in library.GetMarkers())
            {
                this.m_channels[channel.GetKey()] = channel;
            }
            foreach (ItemGroup sampler in library.GetJoints())
            {
                this.m_samplers[sampler.GetName()] = sampler;
            }
            foreach (ItemEntry src in library.GetSegments())
            {
                this.m_sources[src.GetName()] = src;
            }
            ReadLibraries(library.GetChildBones());

            this.RaiseRefreshIfDue();
        }
    }

    private Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 GetRemappedBlendIndices(int[] indices, int[] remap)
    {
        int index = 0;
        // Only the first four joint indices are used, each remapped to a bone index; missing slots
        // repeat the previous index, so [5] with remap[5] = 2 gives (2,2,2,2), and an empty list
        // gives all zeros. Half floats hold integers exactly up to 2048.
        int first = index >= indices.Length ? 0 : remap[indices[index++]];
        int second = index >= indices.Length ? first : remap[indices[index++]];
        int third = index >= indices.Length ? second : remap[indices[index++]];
        int fourth = index >= indices.Length ? third : remap[indices[index++]];
        return new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(first, second, third, fourth);
    }

    private Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 GetBlendWeights(float[] weights)
    {
        int index = 0;
        // Keeps the first four weights and scales them to sum to 1: [0.5, 0.3] becomes (0.625,
        // 0.375, 0, 0). Weights past the fourth are dropped before the sum, and a sum of zero or
        // less gives all zeros.
        float first = index >= weights.Length ? 0 : weights[index++];
        float second = index >= weights.Length ? 0 : weights[index++];
        float third = index >= weights.Length ? 0 : weights[index++];
        float fourth = index >= weights.Length ? 0 : weights[index++];
        float sum = first + second + third + fourth;
        Microsoft.Xna.Framework.Vector4 v;
        if (sum > 0)
        {
            v = new Microsoft.Xna.Framework.Vector4(first / sum, second / sum, third / sum, fourth / sum);
        }
        else
        {
            v = Microsoft.Xna.Framework.Vector4.Zero;
        }
        return new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(v);
    }

    /// <summary>
    /// For a compatible character that has meshes, the target's bones are paired by index with this
    /// character's bone names; a compatible character without meshes gets null. Otherwise presets
    /// are tried in a fixed order, keyed on the first scene item's name or on particular bone
    /// names, and the first match wins; with no match, the mapping is built from an empty table.
    /// </summary>
    public override BoneMapping CreateBoneMapping(telriNor.CharacterAnimation.Character3D character)
    {
        if (this.GetCharacter().IsCompatible(character))
        {
            if (this.GetTracks() != null)
            {
                Dictionary<telriNor.CharacterAnimation.Bone3D, string> table = new Dictionary<telriNor.CharacterAnimation.Bone3D, string>();
                for (int i = 0; i < character.Bones.Count; i++)
                {
                    // look up table of target bones by source bones.
                    table.Add(character.Bones[i], this.GetCharacter().Bones[i].Name);
                }
                return new BoneMapping(character, this.GetCharacter(), table);
            }
            return null;
        }
        if (this.m_collada.GetLinks()[0].GetItems()[0].GetName() == StringLookup.LoadString(-1634209945))
        {
            return new CharacterBoneMap(character, this.GetCharacter());
        }
        if (this.HasBone(StringLookup.LoadString(-1634215658)))
        {
            return BoneMapping.CreateMaxInitializer(character, this.GetCharacter());
        }
        if (this.HasBone(StringLookup.LoadString(-1634209934)))
        {
            return new BoneNameMap2(character, this.GetCharacter());
        }
        if (this.HasBone(StringLookup.LoadString(-1634215581)) && this.HasBone(StringLookup.LoadString(-1634215575)))
        {
            BoneMapping mapping = BoneMapping.CreateMayaInitializer(character, this.GetCharacter());
            // For the Maya-style preset, a marker string in the header comments turns on the
            // priority-skip setting.
            if (this.m_collada.GetHeader().GetHeader().GetComments().Contains(StringLookup.LoadString(-1634209982)))
            {
                mapping.SkipBonePriorityOnNotMatch = StringLookup.LoadString(-1634209965);
            }
            return mapping;
        }
        if (this.HasBone(StringLookup.LoadString(-1634215560)))
        {
            return BoneMapping.CreateLXS2015Initializer(character, this.GetCharacter());
        }
        return new BoneMapping(character, this.GetCharacter(), new Dictionary<telriNor.CharacterAnimation.Bone3D, string>());
    }

    #endregion

}
