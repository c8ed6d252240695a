/*
 * Builds a reshaped, re-rigged copy of chosen meshes from a skinned model. The constructor picks
 * meshes by name and merges their index and vertex data into single arrays. It runs a GPU pass
 * that reads one clamped value per vertex from a texture, records each bone's translation relative
 * to its parent, and bakes the scales and offsets from BodyProfile.Reference into vertex positions
 * and normals. Afterwards a caller may call MarkExcludedBones, must call BuildCharacter to create
 * the Character3D bone tree, and only then BuildSkinnedVertices, which remaps blend indices onto
 * that tree. All per-bone arrays are indexed by model bone index, and _skippingLevel is the base
 * that vertex blend indices are relative to.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.CharacterAnimation;
using telriNor.Skinning;

public sealed class ModelSkinner
{
    /// <summary>
    /// Name lists that fit the constructor's meshNames argument; some entries use the same lookup
    /// keys in more than one list, so the sets overlap.
    /// </summary>
    public static string[] PrimaryMeshNames = {
        StringLookup.LoadString(-1634254482),
        StringLookup.LoadString(-1634254475),
        StringLookup.LoadString(-1634254471)
    };
    public static string[] SecondaryMeshNames = {
        StringLookup.LoadString(-1634254516),
        StringLookup.LoadString(-1634254471)
    };
    public static string[] TertiaryMeshNames = {
        StringLookup.LoadString(-1634254516)
    };
    /// <summary>
    /// Per-bone arrays below are all sized to the model's bone count in
    /// CalculateOrignalAbsoluteSkinTransforms, which must run before anything reads them.
    /// </summary>
    Model _skinnedModel;
    GraphicsDevice _graphicsDevice;
    ModelMesh[] _meshesToProcess;
    /// <summary>
    /// Each bone's original absolute translation minus its parent's; rotations are not kept.
    /// </summary>
    Vector3[] _relativePositions;
    /// <summary>
    /// Extra translation per bone; zero unless set in ProcessVertexData.
    /// </summary>
    Vector3[] _individualJointOffsets;
    /// <summary>
    /// Starts equal to the relative position, then is replaced by the parent's scale times it, and
    /// becomes Bone3D.DefaultOffset and the bind-pose root translation.
    /// </summary>
    Vector3[] _boneOffsets;
    Vector3[] _individualJointScales;
    /// <summary>
    /// Set only by MarkExcludedBones; flagged bones get no Character3D bone, and their vertices are
    /// remapped to the nearest kept ancestor.
    /// </summary>
    bool[] _bonesToRemove;
    /// <summary>
    /// Identity until BuildSkinnedVertices fills it with character bone indices.
    /// </summary>
    int[] _boneMap;
    ushort[] _indices;
    /// <summary>
    /// Index of a named model bone; vertex blend indices are stored relative to it, so the code
    /// adds it before any bone lookup.
    /// </summary>
    int _skippingLevel;
    Matrix[] _absoluteTransformsMatrix;
    Character3D _character;
    int _boneCount;
    /// <summary>
    /// First the highest original vertex Y (floored at zero, its start value), later overwritten
    /// with the vertical span of the reshaped mesh.
    /// </summary>
    float _defaultHeight;
    float _maxHeight;
    float _minHeight;
    VertexData[] _vertices;
    float[] _vertexBones;
    int _primitiveCount;
    public readonly Texture2D Texture;
    /// <summary>
    /// These five lookup keys are the same ones that name the offset bones in ProcessVertexData.
    /// </summary>
    static string[] _skippedAngleJoints = {
        StringLookup.LoadString(-1634253093),
        StringLookup.LoadString(-1634254545),
        StringLookup.LoadString(-1634254543),
        StringLookup.LoadString(-1634254589),
        StringLookup.LoadString(-1634254570)
    };

    /// <summary>
    /// The graphics device comes from the first mesh part's effect, so the model needs at least one
    /// mesh with a part. If several meshes share a name, the last one wins. Each name must match a
    /// mesh, since later steps read every slot without a null check.
    /// </summary>
    public ModelSkinner(Model skinnedModel, string[] meshNames, Texture2D inputTexture)
    {
        _skinnedModel = skinnedModel;
        Texture = inputTexture;
        _graphicsDevice = skinnedModel.Meshes[0].MeshParts[0].Effect.GraphicsDevice;
        _meshesToProcess= new ModelMesh[meshNames.Length];
        for (int meshIndex = 0; meshIndex <  meshNames.Length; ++meshIndex)
        {
            for (int index = 0; index < skinnedModel.Meshes.Count; ++index)
            {
                if (skinnedModel.Meshes[index].Name == meshNames[meshIndex])
                {
                    _meshesToProcess[meshIndex] = skinnedModel.Meshes[index];
                }
            }
        }

        _skippingLevel = skinnedModel.Bones[StringLookup.LoadString(-1634254563)].Index;
        // Order matters: the index and vertex arrays must exist before the GPU pass and the
        // reshaping, and the bone arrays must be filled before ProcessVertexData writes into them.
        CalculateTriangles();
        FindVertexData();
        FindBonesForVertexes(inputTexture);
        CalculateOrignalAbsoluteSkinTransforms();
        ProcessVertexData();
    }

    /// <summary>
    /// Returns the internal array itself; changes made by the caller show up here.
    /// </summary>
    public ushort[] GetIndices()
    {
        return _indices;
    }

    public Character3D GetCharacter()
    {
        return _character;
    }

    public int GetVertexCount()
    {
        return _vertices.Length;
    }

    public float[] GetVertexWeights()
    {
        return _vertexBones;
    }

    public int GetPrimitiveCount()
    {
        return _primitiveCount;
    }

    //merge the index buffers of all meshes into one index list
    void CalculateTriangles()
    {
        // The index buffers hold 16-bit entries, so byte size divided by two gives the index
        // count.
        int indexCount = 0;
        for (int i = 0; i < _meshesToProcess.Length; ++i)
        {
            indexCount += _meshesToProcess[i].IndexBuffer.SizeInBytes / 2;
        }

        _indices = new ushort[indexCount];

        int currentIndex = 0;
        // Each mesh's indices are shifted by the vertex count of the meshes before it, matching
        // the order FindVertexData copies vertices in. For example, with meshes of 300 and 120
        // vertices, the second mesh's index 5 becomes 305. Being a ushort, the offset wraps, so
        // the combined vertex count must stay below 65536.
        ushort vertexOffset = 0;
        for (int meshIndex = 0; meshIndex < _meshesToProcess.Length; meshIndex++)
        {
            int meshIndexCount = _meshesToProcess[meshIndex].IndexBuffer.SizeInBytes / 2;
            ushort[] meshIndices = new ushort[meshIndexCount];
            _meshesToProcess[meshIndex].IndexBuffer.GetData<ushort>(meshIndices);
            for (int i = 0; i < meshIndices.Length; i++)
            {
                _indices[currentIndex + i] = (ushort)(vertexOffset + meshIndices[i]);
            }
            currentIndex += meshIndices.Length;
            // Only the first mesh part's vertex count is used, so each mesh is treated as having a
            // single part.
            vertexOffset += (ushort)_meshesToProcess[meshIndex].MeshParts[0].NumVertices;
        }
    }

    void FindVertexData()
    {
        // calculate vertex count and primitive count
        int vertexCount = 0;
        for (int i = 0; i < _meshesToProcess.Length; ++i) {

            vertexCount += _meshesToProcess[i].MeshParts[0].NumVertices;
            // Accumulates with no reset, which is correct only because the constructor calls this
            // once.
            _primitiveCount += _meshesToProcess[i].MeshParts[0].PrimitiveCount;
        }

        _vertices = new VertexData[vertexCount];

        int currentIndex = 0;

        for (int meshIndex = 0; meshIndex < _meshesToProcess.Length; meshIndex++)
        {
            VertexBuffer vertexBuffer = _meshesToProcess[meshIndex].VertexBuffer;
            ModelMeshPart meshPart = _meshesToProcess[meshIndex].MeshParts[0];
            // Copies each mesh's vertices straight into the shared array at the running offset;
            // VertexData's layout must match the buffer's vertex format for the fields to line up.
            vertexBuffer.GetData(_vertices, currentIndex, meshPart.NumVertices);

            currentIndex += meshPart.NumVertices;

        }

        for (int i = 0; i < _vertices.Length; i++) {
            _defaultHeight = Math.Max(_vertices[i].Position.Y, _defaultHeight);
        }
    }
   
    //mapping from vertex to a corresponding bone
    void FindBonesForVertexes(Texture2D skinTexture) {

        // One output value per vertex, found by running an effect over a texture whose width is
        // the vertex count and whose height is one texel.
        _vertexBones = new float[_vertices.Length];
        Vector2[] vertexBones = new Vector2[_vertices.Length];

        using (Texture2D vertexBonesTexture = new Texture2D(
            _graphicsDevice,
            _vertices.Length, 1, 1,
            TextureUsage.None, SurfaceFormat.Vector2))
        using (EffectPass2 _offscreenSurface = new EffectPass2(
            _graphicsDevice,
            StringLookup.LoadString(-1634254509),
            SurfaceFormat.Single,
            _vertices.Length,
            1))
        {
            for (int i=0; i < _vertices.Length;i++) {
                // Each texel holds its vertex's texture coordinate, so the effect can sample
                // skinTexture at that vertex's UV.
                vertexBones[i] = _vertices[i].TextureCoordinate;
            }

            vertexBonesTexture.SetData(vertexBones);
            _offscreenSurface.GetEffect().Parameters[StringLookup.LoadString(-1634253032)].SetValue(skinTexture);

            // The single-channel result is read back as one float per vertex, in vertex order.
            Texture2D outputTexture = _offscreenSurface.Apply(vertexBonesTexture);

            outputTexture.GetData(_vertexBones);
        
            for (int i =0; i< _vertices.Length; i++) {
                // Clamps to the range 0 to 1, for example 1.3 becomes 1 and -0.2 becomes 0.
                _vertexBones[i] = Math.Min(_vertexBones[i], 1.0f);
                _vertexBones[i] = Math.Max(_vertexBones[i], 0.0f);
            }
        }
    }

    //calculate original translations relative to the parent bones
    private void CalculateOrignalAbsoluteSkinTransforms()
    {
        _absoluteTransformsMatrix = new Matrix[_skinnedModel.Bones.Count];
        // Absolute transforms are taken from the unmodified model, so the relative positions
        // describe the original rest pose.
        _skinnedModel.CopyAbsoluteBoneTransformsTo(_absoluteTransformsMatrix);

        _relativePositions= new Vector3[_skinnedModel.Bones.Count];
        _individualJointOffsets = new Vector3[_skinnedModel.Bones.Count];
        _boneOffsets = new Vector3[_skinnedModel.Bones.Count];
        _individualJointScales = new Vector3[_skinnedModel.Bones.Count];
        _bonesToRemove = new bool[_skinnedModel.Bones.Count];

        _boneMap = new int[_skinnedModel.Bones.Count];

        for (int i = 0; i < _skinnedModel.Bones.Count; i++)
        {
            // A bone with no parent keeps its absolute translation. For example, a parent at
            // (0,10,0) and a child at (0,14,0) give the child (0,4,0).
            Vector3 relativeToParent = Vector3.Zero;
            if (_skinnedModel.Bones[i].Parent != null)
            {
                int parent = _skinnedModel.Bones[i].Parent.Index;
                relativeToParent = _absoluteTransformsMatrix[parent].Translation;
            }
            _relativePositions[i] = _absoluteTransformsMatrix[i].Translation - relativeToParent ;
            _boneOffsets[i] = _relativePositions[i];
            _individualJointScales[i] = Vector3.One;
            _boneMap[i]=i;
        }
    }

    /// <summary>
    /// Not called by the constructor. It affects output only if called before BuildCharacter and
    /// BuildSkinnedVertices, and calling it again has no further effect.
    /// </summary>
    public void MarkExcludedBones() {
            foreach (String boneToSkip in _skippedAngleJoints) {
                Microsoft.Xna.Framework.Graphics.ModelBone curBone = _skinnedModel.Bones[boneToSkip];
                _bonesToRemove[curBone.Index] = true;

            }
    }

    void ProcessVertexData()
    {
        // Every bone named here gets a scale or offset from the reference profile; all other bones
        // keep scale one and offset zero.
        BodyProfile profile = BodyProfile.Reference;

        // scaling
        Vector3 torsoScale = new Vector3(profile.ShoulderWidth, profile.TorsoHeight, profile.ChestDepth);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217266)].Index] = torsoScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217218)].Index] = torsoScale;

        Vector3 chestScale = new Vector3(profile.ChestWidth, profile.TorsoHeight, profile.ChestDepth);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217321)].Index] = chestScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217287)].Index] = chestScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217291)].Index] = chestScale;

        // translation
        int firstOffsetBone = _skinnedModel.Bones[StringLookup.LoadString(-1634253093)].Index;
        // The offset is (BellyFactor - 1) times the relative position, so the bone ends at BellyFactor times it.
        // For example, BellyFactor = 1.2 and relative (0,5,0) give an offset of (0,1,0) and a result of
        // (0,6,0).
        _individualJointOffsets[firstOffsetBone] = _relativePositions[firstOffsetBone] * (profile.BellyFactor - 1f);

        // The factor is applied per component. For example, BustFactor = 1.1 gives (0.1, -0.1, 0.4),
        // which is multiplied into X, Y and Z of the relative position.
        Vector3 offsetFactor = (profile.BustFactor - 1f) * new Vector3(1f, -1f, 4f);
        int secondOffsetBone = _skinnedModel.Bones[StringLookup.LoadString(-1634254543)].Index;
        _individualJointOffsets[secondOffsetBone] = _relativePositions[secondOffsetBone] * offsetFactor;
        int thirdOffsetBone = _skinnedModel.Bones[StringLookup.LoadString(-1634254545)].Index;
        _individualJointOffsets[thirdOffsetBone] = _relativePositions[thirdOffsetBone] * offsetFactor;

        // X gets no offset. Y gains ButtocksLift times itself (no minus 1), and Z ends at ButtocksDepth times itself.
        // For example, relative (2,3,4) with ButtocksLift = 0.5 and ButtocksDepth = 1.5 gives (2, 4.5, 6).
        Vector3 secondOffsetFactor = new Vector3(0f, profile.ButtocksLift, profile.ButtocksDepth - 1f);
        int fourthOffsetBone = _skinnedModel.Bones[StringLookup.LoadString(-1634254570)].Index;
        _individualJointOffsets[fourthOffsetBone] = _relativePositions[fourthOffsetBone] * secondOffsetFactor;
        int fifthOffsetBone = _skinnedModel.Bones[StringLookup.LoadString(-1634254589)].Index;
        _individualJointOffsets[fifthOffsetBone] = _relativePositions[fifthOffsetBone] * secondOffsetFactor;

        // scaling
        Vector3 rootScale = new Vector3(profile.HipsWidth, 1f, profile.HipsDepth);
        // The key here is the same one used for _skippingLevel, so the root bone gets the hip
        // scale, and below it a height offset.
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634254563)].Index] = rootScale;

        Vector3 upperLimbScale = new Vector3(profile.UpperArmScale, profile.LimbThickness, profile.LimbThickness);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214610)].Index] = upperLimbScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217250)].Index] = upperLimbScale;

        Vector3 lowerLimbScale = new Vector3(profile.ForearmScale, profile.LimbThickness, profile.LimbThickness);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214655)].Index] = lowerLimbScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214594)].Index] = lowerLimbScale;

        float depthFactor = 1f;
        Vector3 upperLegScale = new Vector3(profile.LegThickness, profile.ThighLength, profile.LegThickness * depthFactor);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214531)].Index] = upperLegScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214552)].Index] = upperLegScale;

        Vector3 lowerLegScale = new Vector3(profile.LegThickness, profile.ShinLength, profile.LegThickness * depthFactor);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214574)].Index] = lowerLegScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634214578)].Index] = lowerLegScale;

        Vector3 endScale = new Vector3(1f, profile.HandLength, 1f);
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217237)].Index] = endScale;
        _individualJointScales[_skinnedModel.Bones[StringLookup.LoadString(-1634217244)].Index] = endScale;

        // root height follows the changed leg length
        float upperLength = Math.Abs(_skinnedModel.Bones[StringLookup.LoadString(-1634214578)].Transform.Translation.Y);
        float lowerLength = Math.Abs(_skinnedModel.Bones[StringLookup.LoadString(-1634214486)].Transform.Translation.Y);
        float originalLength = upperLength + lowerLength;
        float scaledLength = upperLength * profile.ThighLength + lowerLength * profile.ShinLength;
        float heightChange = scaledLength - originalLength;
        ModelBone rootBone = _skinnedModel.Bones[_skippingLevel];
        _individualJointOffsets[rootBone.Index] = new Vector3(0f, heightChange, 0f);

        Matrix[] relativeTransforms = new Matrix[_skinnedModel.Bones.Count];
        Matrix[] originalTransforms = new Matrix[_skinnedModel.Bones.Count];
        Matrix[] inverseOriginalTransforms = new Matrix[_skinnedModel.Bones.Count];
        Matrix[] relativeMappedBoneMatrices = new Matrix[_skinnedModel.Bones.Count];
        Matrix[] mappedTransforms = new Matrix[_skinnedModel.Bones.Count];
        Matrix[] _renderTransformsMatrix = new Matrix[_skinnedModel.Bones.Count];

        // create recursive matrices
        for (int i = 0; i < _skinnedModel.Bones.Count; i++)
        {
            // Each bone's mapped matrix applies its scale, then its offset, then its relative
            // translation, in XNA's row-vector order.
            relativeTransforms[i] = Matrix.CreateTranslation(_relativePositions[i]);
            relativeMappedBoneMatrices[i] = Matrix.CreateScale(_individualJointScales[i]) * Matrix.CreateTranslation(_individualJointOffsets[i]) * relativeTransforms[i];
            Matrix parentOriginal = Matrix.Identity;
            Matrix parentMapped = Matrix.Identity;
            Vector3 parentScale = Vector3.One;
            Matrix inverseParentScale = Matrix.Identity;
            // Parent entries are read from arrays filled earlier in this loop, so every parent's
            // index must be lower than its children's.
            if (_skinnedModel.Bones[i].Parent != null)
            {
                int parent = _skinnedModel.Bones[i].Parent.Index;
                parentOriginal = originalTransforms[parent];
                parentMapped = mappedTransforms[parent];
                parentScale = _individualJointScales[parent];
                inverseParentScale = Matrix.CreateScale(Vector3.One / parentScale);
            }
            originalTransforms[i] = relativeTransforms[i] * parentOriginal;
            inverseOriginalTransforms[i] = Matrix.Invert(originalTransforms[i]);
            // The inverse parent scale cancels the scale at the front of the parent's mapped
            // matrix, so a child's frame inherits the parent's translations but not its scale.
            mappedTransforms[i] = relativeMappedBoneMatrices[i] * inverseParentScale * parentMapped;
            // Takes a rest-pose point into the bone's original frame, then out through the
            // reshaped frame. With scale one and zero offset on a bone and all its ancestors, this
            // is the identity and the vertex does not move.
            _renderTransformsMatrix[i] = inverseOriginalTransforms[i] * mappedTransforms[i];
            // Overwrites the value set earlier with the parent's scale times the relative
            // position; the root's parent scale is one.
            _boneOffsets[i] = parentScale * _relativePositions[i];
        }

        _maxHeight = float.MinValue;
        _minHeight = float.MaxValue;

        // update vertexes
        for (int i = 0; i < _vertices.Length; i++) {
            Vector4 blendIndices = _vertices[i].BlendIndices.ToVector4();
            Vector4 blendWeights = _vertices[i].BlendWeights;
            Vector3 position = _vertices[i].Position;
            Vector3 normal = _vertices[i].Normal;

            // Starts from the all-zero matrix and adds each of the four bone matrices scaled by
            // its weight. Indices are rounded from the float vector and shifted by _skippingLevel.
            Matrix mat = default(Matrix);
            mat += blendWeights.X * _renderTransformsMatrix[(int)Math.Round(blendIndices.X) + _skippingLevel];
            mat += blendWeights.Y * _renderTransformsMatrix[(int)Math.Round(blendIndices.Y) + _skippingLevel];
            mat += blendWeights.Z * _renderTransformsMatrix[(int)Math.Round(blendIndices.Z) + _skippingLevel];
            mat += blendWeights.W * _renderTransformsMatrix[(int)Math.Round(blendIndices.W) + _skippingLevel];

            position = Vector3.Transform(position, mat);
            // TransformNormal ignores translation, and the blended matrix can scale, so the normal
            // is renormalized.
            normal = Vector3.TransformNormal(normal, mat);
            normal.Normalize();
            _vertices[i].Position = position;
            _vertices[i].Normal = normal;
            _maxHeight = Math.Max(_vertices[i].Position.Y, _maxHeight);
            _minHeight = Math.Min(_vertices[i].Position.Y, _minHeight);
        }
        // For example, reshaped Y values from -0.1 to 1.7 give a default height of 1.8.
        _defaultHeight = _maxHeight - _minHeight;
    }

    /// <summary>
    /// Returns the VertexIndex float copied from the vertex buffer; reshaping does not change it.
    /// </summary>
    public float GetVertexDepth(int vertexIndex)
    {
        return _vertices[vertexIndex].VertexIndex;
    }

    //find the character bone for a model bone, skipping removed bones
    int FindTargetBoneIndex(int boneIndex)
    {
        ModelBone bone = _skinnedModel.Bones[boneIndex];
        // Every bone at or below _skippingLevel maps to character bone 0.
        if (boneIndex <= _skippingLevel)
        {
            return 0;
        }
        // A removed bone climbs the parent chain until it reaches a kept bone or the skipping
        // level. For example, a removed bone whose parent is kept bone P maps to P's character
        // index.
        if (_bonesToRemove[boneIndex])
        {
            return FindTargetBoneIndex(bone.Parent.Index);
        }
        // Kept bones are found by name in the character, so BuildCharacter must have run.
        return _character.Bones[_character.BoneIndex(bone.Name)].Index;
    }

    public SkinnedVertex[] BuildSkinnedVertices()
    {
        // Fills the whole map first, because RemapBlendIndices reads entries for any bone a vertex
        // references.
        for (int i = 0; i < _skinnedModel.Bones.Count; i++)
        {
            _boneMap[i] = FindTargetBoneIndex(i);
        }

        SkinnedVertex[] skinnedVertices = new SkinnedVertex[_vertices.Length];
        for (int i = 0; i < skinnedVertices.Length; i++)
        {
            skinnedVertices[i] = _vertices[i].ToSkinnedVertex();
            skinnedVertices[i].BlendIdices = RemapBlendIndices(skinnedVertices[i].BlendIdices);
        }
        return skinnedVertices;
    }

    /// <summary>
    /// Adds _skippingLevel to each relative index to get a model bone, then replaces it with that
    /// bone's character index. The result is packed back into bytes.
    /// </summary>
    Byte4 RemapBlendIndices(Byte4 blendIndices)
    {
        Vector4 indices = blendIndices.ToVector4();
        indices.X = _boneMap[_skippingLevel + (int)indices.X];
        indices.Y = _boneMap[_skippingLevel + (int)indices.Y];
        indices.Z = _boneMap[_skippingLevel + (int)indices.Z];
        indices.W = _boneMap[_skippingLevel + (int)indices.W];
        return new Byte4(indices);
    }

    /// <summary>
    /// Reads _bonesToRemove, so exclusions must be marked before this call to take effect.
    /// </summary>
    public void BuildCharacter()
    {
        _character = new Character3D();
        _character.SetDefaultHeight(_defaultHeight);
        for (int i = 0; i < _skinnedModel.Bones.Count; i++)
        {
            // Bones are added in model order from _skippingLevel upward, so the _skippingLevel
            // bone, if kept, becomes character bone 0.
            if (i >= _skippingLevel && !_bonesToRemove[i])
            {
                ModelBone modelBone = _skinnedModel.Bones[i];
                Bone3D bone = new Bone3D();
                bone.Name = modelBone.Name;
                _character.Bones.Add(bone);
                // Only non-root bones get a default offset; the root's offset becomes the
                // bind-pose translation instead.
                if (i > _skippingLevel)
                {
                    bone.DefaultOffset = _boneOffsets[i];
                }
            }
        }

        _boneCount = _character.Bones.Count;
        _character.BindPose = new Pose3D(_boneCount);
        Vector3 rootTranslation = _boneOffsets[_skippingLevel];
        _character.BindPose.Translation.X = rootTranslation.X;
        _character.BindPose.Translation.Y = rootTranslation.Y;
        _character.BindPose.Translation.Z = rootTranslation.Z;
        // Every bind-pose rotation is identity, and each bone's rotation and limit orientation are
        // copied from it.
        for (int i = 0; i < _boneCount; i++)
        {
            Bone3D bone = _character.Bones[i];
            bone.Index = i;
            _character.BindPose.Rotations[i] = Quaternion.Identity;
            bone.RotationInBindPose = _character.BindPose.Rotations[i];
            bone.Limit.Orientation = _character.BindPose.Rotations[i];
            if (i > 0)
            {
                // The parent is looked up by name among character bones, so each kept non-root
                // bone's direct model parent must itself be kept.
                ModelBone modelBone = _skinnedModel.Bones[bone.Name];
                Bone3D parent = _character.Bones[_character.BoneIndex(modelBone.Parent.Name)];
                parent.AddChild(bone);
            }
        }

        _character.Root = _character.Bones[0];
        // This key is the one used for _skippingLevel. Renaming is safe for later remapping
        // because FindTargetBoneIndex returns 0 for that bone without looking up its name.
        if (_character.Root.Name == StringLookup.LoadString(-1634254563))
        {
            _character.Root.Name = StringLookup.LoadString(-1634223605);
        }
        // The current pose starts as a clone of the bind pose, and InitDefaultCharacter runs last,
        // after the tree and root are set.
        _character.CurrentPose = _character.BindPose.Clone();
        _character.InitDefaultCharacter();
    }

    /// <summary>
    /// Sequential layout keeps the fields in vertex-element order, so GetData can copy raw vertex
    /// buffer contents into this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct VertexData
    {
        public Vector3 Position;
        public Byte4 BlendIndices;
        public Vector4 BlendWeights;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        public Color Color;
        public float VertexIndex;

        /// <summary>
        /// Packs the normal, and stores the weights as half-precision values. Blend indices are
        /// copied unchanged, and BuildSkinnedVertices remaps them afterwards.
        /// </summary>
        public SkinnedVertex ToSkinnedVertex()
        {
            return new SkinnedVertex
            {
                Position = Position,
                Normal = SkinnedVertex.PackNormal(Normal),
                BlendIdices = BlendIndices,
                BlendWeight = new HalfVector4(BlendWeights),
                Color = Color,
                TextureCoordinate = TextureCoordinate,
                VertexIndex = VertexIndex,
            };
        }
    }
}
