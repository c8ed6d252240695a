/*
 * Builds a tiny coloured pyramid mesh for ShadedMesh, with an apex 0.01 above the origin over four
 * base corners 0.01 out along ±X and ±Z. The apex takes one colour and the base another, so each
 * side shades from one to the other. Instances keep their two colours and hand them to
 * BuildVertices when the base asks for vertices, while the static methods build the same geometry
 * without an instance.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class GradientPrimitive : ShadedMesh
{
    private Microsoft.Xna.Framework.Graphics.Color apexColor;
    private Microsoft.Xna.Framework.Graphics.Color baseColor;
    public GradientPrimitive()
    {
        // Culling is off, so every triangle shows from both sides whatever its winding.
        base.cullMode = Microsoft.Xna.Framework.Graphics.CullMode.None;
        this.apexColor = Microsoft.Xna.Framework.Graphics.Color.YellowGreen;
        this.baseColor = Microsoft.Xna.Framework.Graphics.Color.BlueViolet;
    }
    public GradientPrimitive(Microsoft.Xna.Framework.Graphics.Color a, Microsoft.Xna.Framework.Graphics.Color b)
    {
        base.cullMode = Microsoft.Xna.Framework.Graphics.CullMode.None;
        this.apexColor = a;
        this.baseColor = b;
    }
    /// <summary>
    /// Matches the apex position used in BuildVertices.
    /// </summary>
    public static Vector3 GetUpOffset()
    {
        return new Vector3(0f, 0.01f, 0f);
    }
    protected override SkinnedVertex2[] CreateVertices()
    {
        return GradientPrimitive.BuildVertices(this.apexColor, this.baseColor);
    }
    public static SkinnedVertex2[] CreateDefaultVertices()
    {
        return GradientPrimitive.BuildVertices(Microsoft.Xna.Framework.Graphics.Color.YellowGreen, Microsoft.Xna.Framework.Graphics.Color.BlueViolet);
    }
    /// <summary>
    /// Returns 18 vertices read as six triangles. The first four are the sides, each made of the
    /// apex and two adjacent corners; the last two (front, right, left and right, back, left) cover
    /// the diamond-shaped base. Only apex vertices take colour a; every other vertex takes b, and
    /// all texture coordinates are zero.
    /// </summary>
    public static SkinnedVertex2[] BuildVertices(Microsoft.Xna.Framework.Graphics.Color a, Microsoft.Xna.Framework.Graphics.Color b)
    {
        SkinnedVertex2[] vertices = new SkinnedVertex2[18];
        Vector3 apex = new Vector3(0f, 0.01f, 0f);
        Vector3 frontCorner = new Vector3(0f, 0f, 0.01f);
        Vector3 rightCorner = new Vector3(0.01f, 0f, 0f);
        Vector3 backCorner = new Vector3(0f, 0f, -0.01f);
        Vector3 leftCorner = new Vector3(-0.01f, 0f, 0f);
        Vector2 texCoord = Vector2.Zero;
        vertices[0] = new SkinnedVertex2(apex, a, texCoord);
        vertices[1] = new SkinnedVertex2(rightCorner, b, texCoord);
        vertices[2] = new SkinnedVertex2(frontCorner, b, texCoord);
        vertices[3] = new SkinnedVertex2(apex, a, texCoord);
        vertices[4] = new SkinnedVertex2(backCorner, b, texCoord);
        vertices[5] = new SkinnedVertex2(rightCorner, b, texCoord);
        vertices[6] = new SkinnedVertex2(apex, a, texCoord);
        vertices[7] = new SkinnedVertex2(leftCorner, b, texCoord);
        vertices[8] = new SkinnedVertex2(backCorner, b, texCoord);
        vertices[9] = new SkinnedVertex2(apex, a, texCoord);
        vertices[10] = new SkinnedVertex2(frontCorner, b, texCoord);
        vertices[11] = new SkinnedVertex2(leftCorner, b, texCoord);
        vertices[12] = new SkinnedVertex2(frontCorner, b, texCoord);
        vertices[13] = new SkinnedVertex2(rightCorner, b, texCoord);
        vertices[14] = new SkinnedVertex2(leftCorner, b, texCoord);
        vertices[15] = new SkinnedVertex2(rightCorner, b, texCoord);
        vertices[16] = new SkinnedVertex2(backCorner, b, texCoord);
        vertices[17] = new SkinnedVertex2(leftCorner, b, texCoord);
        return vertices;
    }
}
