/*
 * Holds one mesh item read from XML: name, primitive count, tag, child settings and two lists of
 * index groups, plus vertex and bone arrays that subclasses fill through Build, Prepare and
 * ApplyPose. The reader constructor checks the element name the subclass supplies, reads three
 * attributes, then hands each child element to one of three handlers. WriteXml writes the element
 * name, the same three attributes, the child settings and the Bones groups. BlendVertex skins one
 * vertex by blending the transforms of its bones in a pose, and TransformVertices applies one
 * matrix to every vertex. Equality and hashing both use name, count, tag, children and Bones.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal abstract class ItemBase : XmlDocumentBase
{
    public VertexPositionNormalTexture[] Vertices;
    /// <summary>
    /// BlendVertex reads indices[i] together with weights[i], so an index array and the weight
    /// array passed with it must line up entry for entry.
    /// </summary>
    public int[][] BoneIndices;
    public float[][] BoneWeights;
    public ImageEntry Root;

    protected Vector3[] Positions;
    protected Vector3[] Normals;
    protected Vector2[] TextureCoords;
    protected int WeightInputOffset;

    private int primitiveCount;
    private string name;
    private string tag;

    public abstract string GetElementName();

    protected abstract int GetIndexCount();

    public abstract void Build(IList<ItemEntry> aItems, IList<ItemGroup2> aGroups);

    public abstract void ApplyPose(ContentModel aPose);

    public abstract void Prepare();

    private readonly IList<SettingEntry> children = new List<SettingEntry>();

    protected readonly List<IndexGroup> Bones = new List<IndexGroup>();

    protected readonly List<IndexGroup> Keyframes = new List<IndexGroup>();

    public ItemBase()
    {
    }

    public ItemBase(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));

        // GetElementName is abstract, so each subclass decides which element name this constructor
        // accepts.
        ExpectElement(reader, GetElementName());
        SetName(ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false));
        // The primitive count is set before the child elements are read because the Keyframes
        // groups are built with GetPrimitiveCount().
        SetPrimitiveCount(ReadIntAttribute(reader, StringLookup.LoadString(-1634221003), null));
        SetTag(ReadStringAttribute(reader, StringLookup.LoadString(-1634212409), false));

        // Each key maps a child element name to an action that reads that element from the same
        // reader; Bones groups are sized by the subclass's GetIndexCount().
        ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634220772), () => GetChildren().Add(new SettingEntry(reader)) },
            { StringLookup.LoadString(-1634213395), () => Keyframes.Add(new IndexGroup(reader, GetPrimitiveCount())) },
            { StringLookup.LoadString(-1634213459), () => Bones.Add(new IndexGroup(reader, GetIndexCount())) }
        });
    }

    public void TransformVertices(Matrix transform)
    {
        // Normals get a copy of the matrix with its translation cleared: a translation of (1,0,0)
        // moves every position by one unit but leaves the normals unchanged.
        Matrix rotation = transform;
        rotation.Translation = Vector3.Zero;

        for (int i = 0; i < Vertices.Length; i++)
        {
            Vertices[i].Position = Vector3.Transform(Vertices[i].Position, transform);
            Vertices[i].Normal = Vector3.Transform(Vertices[i].Normal, rotation);
        }
    }

    protected static void BlendVertex(ContentModel pose, ref VertexPositionNormalTexture vertex, int[] indices, float[] weights)
    {
        // The sort runs on the caller's arrays, so both come back reordered by descending weight.
        SortByWeight(indices, weights);

        Vector3 position = Vector3.Zero;
        Vector3 normal = Vector3.Zero;
        float totalWeight = 0f;

        for (int i = 0; i < indices.Length; i++)
        {
            Matrix root = pose.Root;
            Matrix bindPose = pose.Skeleton.InverseBindMatrices[indices[i]];
            Matrix boneTransform = pose.Skeleton.Joints[indices[i]].GetWorldMatrix();
            // XNA multiplies row vectors, so root is applied first, then the inverse bind matrix,
            // then the joint's world matrix.
            Matrix skin = root * bindPose * boneTransform;

            // vertex is only written after the loop, so every bone transforms the original
            // position and normal.
            Vector3 p = vertex.Position;
            p = Vector3.Transform(p, skin);
            position += weights[i] * p;

            Vector3 n = vertex.Normal;
            // Translation is cleared only after the position has used it, so the normal gets just
            // the rotation and scale part.
            skin.Translation = Vector3.Zero;
            n = Vector3.Transform(n, skin);
            n.Normalize();
            normal += weights[i] * n;

            totalWeight += weights[i];
        }

        // Dividing by the sum means weights need not add up to 1: weights 0.6 and 0.2 give a sum
        // of 0.8, so the blend is divided by 0.8. With no bones, or only zero weights, position
        // and normal stay zero.
        if (totalWeight > 0f)
        {
            position /= totalWeight;
            normal /= totalWeight;
        }

        // This check keeps a zero normal from being normalized.
        if (normal.Length() > 0f)
            normal.Normalize();

        vertex.Position = position;
        vertex.Normal = normal;
    }

    /// <summary>
    /// Array.Sort orders weights ascending and moves indices with them, and the two reversals then
    /// make both descending: weights [0.2,0.5,0.3] with indices [4,1,7] become [0.5,0.3,0.2] with
    /// [1,7,4].
    /// </summary>
    private static void SortByWeight(int[] indices, float[] weights)
    {
        Array.Sort(weights, indices);
        Array.Reverse(weights);
        Array.Reverse(indices);
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));

        writer.WriteStartElement(GetElementName());
        // The same attribute keys as the reader constructor, so a written element can be read
        // back.
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), GetName());
        WriteIntAttribute(writer, StringLookup.LoadString(-1634221003), GetPrimitiveCount());
        WriteStringAttribute(writer, StringLookup.LoadString(-1634212409), GetTag());
        WriteObjects(writer, GetChildren(), null);
        WriteObjects(writer, Bones, null);
        writer.WriteEndElement();
    }

    public int GetPrimitiveCount()
    {
        return primitiveCount;
    }

    public void SetPrimitiveCount(int aVersion)
    {
        primitiveCount = aVersion;
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string aName)
    {
        name = aName;
    }

    public string GetTag()
    {
        return tag;
    }

    public void SetTag(string aTag)
    {
        tag = aTag;
    }

    public IList<SettingEntry> GetChildren()
    {
        return children;
    }

    public override bool Equals(object obj)
    {
        ItemBase other = obj as ItemBase;

        // Null and objects that are not ItemBase both compare unequal.
        if (ReferenceEquals(other, null))
            return false;

        return other.GetName() == GetName()
            && other.GetPrimitiveCount() == GetPrimitiveCount()
            && other.GetTag() == GetTag()
            && SequenceEquals(other.GetChildren(), GetChildren())
            && SequenceEquals(other.Bones, Bones);
    }

    public override int GetHashCode()
    {
        // A null name or tag is hashed as an empty string, and the member hashes are XORed
        // together.
        return (GetName() ?? string.Empty).GetHashCode()
            ^ GetPrimitiveCount().GetHashCode()
            ^ (GetTag() ?? string.Empty).GetHashCode()
            ^ GetSequenceHash(GetChildren())
            ^ GetSequenceHash(Bones);
    }

    public static bool operator ==(ItemBase left, ItemBase right)
    {
        // A null left side equals only a null right side; for a non-null left side, Equals returns
        // false on a null right side.
        if (ReferenceEquals(left, null))
            return ReferenceEquals(right, null);

        return left.Equals(right);
    }

    public static bool operator !=(ItemBase left, ItemBase right)
    {
        return !(left == right);
    }
}
