/*
 * Holds three vertices with a unit normal and an area value, both computed once in the
 * constructor. Flipped and Transformed return new triangles rather than changing this one. A
 * triangle whose cross product is too small is degenerate, with zero normal and area, and AngleTo
 * and SignedDistanceTo treat that case specially.
 */
using System;
using Microsoft.Xna.Framework;

/// <summary>
/// An immutable triangle with its unit normal and area measure.
/// </summary>
internal sealed class Triangle
{
    public readonly Vector3 VertexA;
    public readonly Vector3 VertexB;
    public readonly Vector3 VertexC;
    public readonly Vector3 Normal;
    public readonly float Area;

    public Triangle(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        VertexA = vertexA;
        VertexB = vertexB;
        VertexC = vertexC;

        Normal = Vector3.Cross(vertexB - vertexA, vertexC - vertexA);
        // Area is the length of the cross product, which is twice the geometric area. For example,
        // (0,0,0), (1,0,0), (0,1,0) gives Area 1 for a triangle of area 0.5.
        Area = Normal.Length();

        if (Area > float.Epsilon)
        {
            Normal /= Area;
            return;
        }

        Normal = Vector3.Zero;
        Area = 0f;
    }

    public static readonly Triangle Degenerate = new Triangle(Vector3.Zero, Vector3.Zero, Vector3.Zero);

    public bool IsDegenerate()
    {
        return Area == 0f;
    }

    public Triangle Flipped()
    {
        // Swapping A and B reverses the normal while Area stays the same.
        return new Triangle(VertexB, VertexA, VertexC);
    }

    public Triangle Transformed(Quaternion rotation, Vector3 translation)
    {
        Vector3 a = Vector3.Transform(VertexA, rotation) + translation;
        Vector3 b = Vector3.Transform(VertexB, rotation) + translation;
        Vector3 c = Vector3.Transform(VertexC, rotation) + translation;
        return new Triangle(a, b, c);
    }

    public float AngleTo(Triangle other)
    {
        if (IsDegenerate() || other.IsDegenerate())
            return 0f;

        float cosine = MathHelper.Clamp(Vector3.Dot(Normal, other.Normal), -1f, 1f);
        return (float)Math.Acos(cosine);
    }

    public float SignedDistanceTo(Vector3 point)
    {
        Vector3 offset = point - VertexA;

        // Without a normal there is no plane, so the unsigned distance to VertexA is returned
        // instead. Otherwise the result is positive on the side the normal points to.
        if (IsDegenerate())
            return offset.Length();

        return Vector3.Dot(offset, Normal);
    }

    public float DistanceTo(Vector3 point)
    {
        return Math.Abs(SignedDistanceTo(point));
    }
}
