/*
 * Builds a polygon mesh item. Polygon vertex counts come from Keyframes[0].Indices, and an
 * interleaved index list comes from Bones[0].Indices, with one slot per child input for each
 * vertex. Build resolves each child input against shared groups or named sources and fills the
 * position, normal and texture coordinate of every polygon vertex. ApplyPose attaches bone indices
 * and weights and blends the vertices. Prepare fans each polygon into triangles and flattens the
 * vertices and bone data into the inherited arrays.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

sealed class ImageItem : ItemBase
{
    /// <summary>
    /// Vertices of each polygon, indexed [polygon][vertex in polygon].
    /// </summary>
    private VertexPositionNormalTexture[][] _polygons;
    /// <summary>
    /// Bone indices and weights are held per polygon vertex, in the same layout as _polygons.
    /// </summary>
    private int[][][] _boneIndices;
    private float[][][] _boneWeights;

    public ImageItem(System.Xml.XmlReader reader) : base(reader)
    {
    }

    public override string GetElementName()
    {
        return StringLookup.LoadString(-1634212143);
    }

    public IList<int> GetPositionIndices()
    {
        return Keyframes[0].Indices;
    }

    public IList<int> GetNormalIndices()
    {
        return Bones[0].Indices;
    }

    /// <summary>
    /// Sums the polygon vertex counts and multiplies by the number of inputs. For example, polygons
    /// of 3 and 4 vertices with 2 inputs give 14.
    /// </summary>
    protected override int GetIndexCount()
    {
        int count = 0;
        for (int p = 0; p < GetPrimitiveCount(); p++)
        {
            count += GetPositionIndices()[p];
        }
        return count * GetChildren().Count;
    }

    /// <summary>
    /// The interleaved list has one entry per input for each vertex. With 3 inputs, vertex 5 at
    /// offset 1 reads entry 5 * 3 + 1 = 16.
    /// </summary>
    private int GetSourceIndex(int offset, int vertex)
    {
        IList<int> indices = Bones[0].Indices;
        return indices[vertex * GetChildren().Count + offset];
    }

    public override void Build(IList<ItemEntry> sources, IList<ItemGroup2> groups)
    {
        // One vertex array per polygon, sized by that polygon's vertex count.
        _polygons = new VertexPositionNormalTexture[GetPrimitiveCount()][];
        for (int p = 0; p < GetPrimitiveCount(); p++)
        {
            _polygons[p] = new VertexPositionNormalTexture[GetPositionIndices()[p]];
        }

        // Inputs are handled in child order. When two inputs supply the same attribute, the later
        // one overwrites the earlier values.
        foreach (SettingEntry input in GetChildren())
        {
            if (input.GetName() == StringLookup.LoadString(-1634213451))
            {
                // The input's offset is stored in WeightInputOffset and reused later to look up bone
                // weights.
                WeightInputOffset = input.GetIndex();
                // A group supplies all three attributes at once. Any it leaves null is skipped
                // below, so values set by another input stay.
                ItemGroup2 group = ItemGroup2.FindByName(groups, input.GetLabel());
                Positions = group.Vertices;
                Normals = group.Normals;
                TextureCoords = group.TexCoords;

                // The running vertex counter spans all polygons, so the interleaved list is read
                // in polygon order. The same walk is repeated in each branch.
                int vertex = 0;
                for (int p = 0; p < GetPrimitiveCount(); p++)
                {
                    for (int v = 0; v < GetPositionIndices()[p]; v++)
                    {
                        int index = GetSourceIndex(input.GetIndex(), vertex);
                        if (Positions != null)
                        {
                            _polygons[p][v].Position = Positions[index];
                        }
                        if (Normals != null)
                        {
                            _polygons[p][v].Normal = Normals[index];
                        }
                        if (TextureCoords != null)
                        {
                            _polygons[p][v].TextureCoordinate = TextureCoords[index];
                        }
                        vertex++;
                    }
                }
            }
            else if (input.GetName() == StringLookup.LoadString(-1634213498))
            {
                // These three branches each fill a single attribute from a named source's body.
                // Unlike the group branch, they do not test the array for null.
                ItemEntry source = ItemEntry.FindByName(sources, input.GetLabel());
                Positions = source.GetBody().ToVector3Array();
                int vertex = 0;
                for (int p = 0; p < GetPrimitiveCount(); p++)
                {
                    for (int v = 0; v < GetPositionIndices()[p]; v++)
                    {
                        int index = GetSourceIndex(input.GetIndex(), vertex);
                        _polygons[p][v].Position = Positions[index];
                        vertex++;
                    }
                }
            }
            else if (input.GetName() == StringLookup.LoadString(-1634213495))
            {
                ItemEntry source = ItemEntry.FindByName(sources, input.GetLabel());
                Normals = source.GetBody().ToVector3Array();
                int vertex = 0;
                for (int p = 0; p < GetPrimitiveCount(); p++)
                {
                    for (int v = 0; v < GetPositionIndices()[p]; v++)
                    {
                        int index = GetSourceIndex(input.GetIndex(), vertex);
                        _polygons[p][v].Normal = Normals[index];
                        vertex++;
                    }
                }
            }
            else if (input.GetName() == StringLookup.LoadString(-1634213478))
            {
                ItemEntry source = ItemEntry.FindByName(sources, input.GetLabel());
                TextureCoords = source.GetBody().ToVector2Array();
                int vertex = 0;
                for (int p = 0; p < GetPrimitiveCount(); p++)
                {
                    for (int v = 0; v < GetPositionIndices()[p]; v++)
                    {
                        int index = GetSourceIndex(input.GetIndex(), vertex);
                        _polygons[p][v].TextureCoordinate = TextureCoords[index];
                        vertex++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up each vertex's bone data through the same interleaved index at the offset saved in
    /// WeightInputOffset. The arrays are stored by reference.
    /// </summary>
    private void AssignBoneWeights(int[][] boneIndices, float[][] boneWeights)
    {
        // Both arrays are rebuilt on every call. Bone data from an earlier pose is replaced, not
        // merged.
        _boneIndices = new int[_polygons.Length][][];
        _boneWeights = new float[_polygons.Length][][];
        int vertex = 0;
        for (int p = 0; p < _polygons.Length; p++)
        {
            _boneIndices[p] = new int[_polygons[p].Length][];
            _boneWeights[p] = new float[_polygons[p].Length][];
            for (int v = 0; v < _polygons[p].Length; v++)
            {
                int index = GetSourceIndex(WeightInputOffset, vertex);
                vertex++;
                _boneIndices[p][v] = boneIndices[index];
                _boneWeights[p][v] = boneWeights[index];
            }
        }
    }

    /// <summary>
    /// Runs only when no bone data has been assigned. Each vertex then gets one bone index (0, the
    /// default int value) with weight 1.
    /// </summary>
    private void EnsureDefaultBoneWeights()
    {
        if (_boneIndices == null)
        {
            _boneIndices = new int[_polygons.Length][][];
            _boneWeights = new float[_polygons.Length][][];
            int vertex = 0;
            for (int p = 0; p < _polygons.Length; p++)
            {
                _boneIndices[p] = new int[_polygons[p].Length][];
                _boneWeights[p] = new float[_polygons[p].Length][];
                for (int v = 0; v < _polygons[p].Length; v++)
                {
                    GetSourceIndex(WeightInputOffset, vertex);
                    vertex++;
                    _boneIndices[p][v] = new int[1];
                    _boneWeights[p][v] = new float[] { 1f };
                }
            }
        }
    }

    public override void ApplyPose(ContentModel model)
    {
        // Bone data is assigned before blending, so every call uses the model's current indices
        // and weights.
        AssignBoneWeights(model.Animation.Indices, model.Animation.Weights);
        for (int p = 0; p < _polygons.Length; p++)
        {
            for (int v = 0; v < _polygons[p].Length; v++)
            {
                int[] indices = _boneIndices[p][v];
                float[] weights = _boneWeights[p][v];
                // Each vertex is passed by ref, so the stored polygon vertex is the one
                // BlendVertex receives.
                ItemBase.BlendVertex(model, ref _polygons[p][v], indices, weights);
            }
        }
    }

    /// <summary>
    /// Must follow Build. If ApplyPose has not run, single-bone defaults are used first.
    /// </summary>
    public override void Prepare()
    {
        EnsureDefaultBoneWeights();

        int triangleCount = 0;
        for (int p = 0; p < _polygons.Length; p++)
        {
            // A polygon of n vertices fans into n - 2 triangles. For example, a 5-vertex polygon
            // yields 3 triangles and 9 output vertices.
            triangleCount += _polygons[p].Length - 2;
        }

        Vertices = new VertexPositionNormalTexture[triangleCount * 3];
        BoneIndices = new int[Vertices.Length][];
        BoneWeights = new float[Vertices.Length][];

        int vertex = 0;
        for (int p = 0; p < _polygons.Length; p++)
        {
            int second = 1;
            int third = 2;
            // Triangle t uses vertices 0, t + 1 and t + 2. For a pentagon these are (0,1,2),
            // (0,2,3) and (0,3,4). The bone arrays are shared by reference among the triangles
            // that reuse a vertex.
            for (int t = 0; t < _polygons[p].Length - 2; t++)
            {
                BoneIndices[vertex] = _boneIndices[p][0];
                BoneWeights[vertex] = _boneWeights[p][0];
                Vertices[vertex++] = _polygons[p][0];

                BoneIndices[vertex] = _boneIndices[p][second];
                BoneWeights[vertex] = _boneWeights[p][second];
                Vertices[vertex++] = _polygons[p][second++];

                BoneIndices[vertex] = _boneIndices[p][third];
                BoneWeights[vertex] = _boneWeights[p][third];
                Vertices[vertex++] = _polygons[p][third++];
            }
        }
    }
}
