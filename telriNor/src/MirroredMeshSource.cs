/*
 * Supplies a lit mesh whose vertices are the default gradient vertices followed by a copy turned
 * half a turn about the X axis, so the copy has Y and Z negated. Counterclockwise faces are
 * culled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class MirroredMeshSource : ShadedMesh
{
    public MirroredMeshSource()
    {
        lightingEnabled = true;
        cullMode = CullMode.CullCounterClockwiseFace;
    }

    protected override SkinnedVertex2[] CreateVertices()
    {
        return BuildMirroredVertices();
    }

    public static SkinnedVertex2[] BuildMirroredVertices()
    {
        SkinnedVertex2[] source = GradientPrimitive.CreateDefaultVertices();
        SkinnedVertex2[] vertices = new SkinnedVertex2[source.Length * 2];

        for (int i = 0; i < source.Length; i++)
            vertices[i] = source[i];

        Matrix rotation = Matrix.CreateRotationX(MathHelper.Pi);
        for (int i = source.Length; i < vertices.Length; i++)
        {
            vertices[i] = source[i - source.Length];
            // Only Position is rotated; other vertex fields are copied as they are.
            vertices[i].Position = Vector3.Transform(vertices[i].Position, rotation);
        }

        return vertices;
    }
}
