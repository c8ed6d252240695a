using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Draws a small square pyramid marker. The apex sits 0.01 above the origin, the base corners 0.01
/// out along X and Z, and the base lies at the origin's height.
/// </summary>
public sealed class GradientPrimitive : ShadedMesh
{
    private Microsoft.Xna.Framework.Graphics.Color apexColor;
    private Microsoft.Xna.Framework.Graphics.Color baseColor;
    public GradientPrimitive()
    {
        // Culling is off, so faces draw from both sides and the winding order of the triangles
        // does not matter.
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
    /// Returns the apex position used by BuildVertices.
    /// </summary>
    public static Vector3 GetUpOffset()
    {
        return new Vector3(0f, 0.01f, 0f);
    }
    protected override SkinnedVertex2[] CreateVertices()
    {
        return GradientPrimitive.BuildVertices(this.apexColor, this.baseColor);
    }
    /// <summary>
    /// Uses the same colours as the parameterless constructor.
    /// </summary>
    public static SkinnedVertex2[] CreateDefaultVertices()
    {
        return GradientPrimitive.BuildVertices(Microsoft.Xna.Framework.Graphics.Color.YellowGreen, Microsoft.Xna.Framework.Graphics.Color.BlueViolet);
    }
    public static SkinnedVertex2[] BuildVertices(Microsoft.Xna.Framework.Graphics.Color a, Microsoft.Xna.Framework.Graphics.Color b)
    {
        // Eighteen vertices form six independent triangles. Four are sides that start at the apex
        // in colour a, and two close the base in colour b.
        SkinnedVertex2[] flockOfRandomVariables = new SkinnedVertex2[18];
        Vector3 extremereturnvaluename = new Vector3(0f, 0.01f, 0f);
        Vector3 reverseBool = new Vector3(0f, 0f, 0.01f);
        Vector3 obj = new Vector3(0.01f, 0f, 0f);
        Vector3 nullBootstrapping = new Vector3(0f, 0f, -0.01f);
        Vector3 planets = new Vector3(-0.01f, 0f, 0f);
        Vector2 iids = Vector2.Zero;
        // All texture coordinates are zero.
        flockOfRandomVariables[0] = new SkinnedVertex2(extremereturnvaluename, a, iids);
        flockOfRandomVariables[1] = new SkinnedVertex2(obj, b, iids);
        flockOfRandomVariables[2] = new SkinnedVertex2(reverseBool, b, iids);
        flockOfRandomVariables[3] = new SkinnedVertex2(extremereturnvaluename, a, iids);
        flockOfRandomVariables[4] = new SkinnedVertex2(nullBootstrapping, b, iids);
        flockOfRandomVariables[5] = new SkinnedVertex2(obj, b, iids);
        flockOfRandomVariables[6] = new SkinnedVertex2(extremereturnvaluename, a, iids);
        flockOfRandomVariables[7] = new SkinnedVertex2(planets, b, iids);
        flockOfRandomVariables[8] = new SkinnedVertex2(nullBootstrapping, b, iids);
        flockOfRandomVariables[9] = new SkinnedVertex2(extremereturnvaluename, a, iids);
        flockOfRandomVariables[10] = new SkinnedVertex2(reverseBool, b, iids);
        flockOfRandomVariables[11] = new SkinnedVertex2(planets, b, iids);
        // These two triangles split the base square along the X axis corners.
        flockOfRandomVariables[12] = new SkinnedVertex2(reverseBool, b, iids);
        flockOfRandomVariables[13] = new SkinnedVertex2(obj, b, iids);
        flockOfRandomVariables[14] = new SkinnedVertex2(planets, b, iids);
        flockOfRandomVariables[15] = new SkinnedVertex2(obj, b, iids);
        flockOfRandomVariables[16] = new SkinnedVertex2(nullBootstrapping, b, iids);
        flockOfRandomVariables[17] = new SkinnedVertex2(planets, b, iids);
        return flockOfRandomVariables;
    }
}
