/*
 * An abstract scene component for a non-indexed triangle list whose vertices a subclass supplies.
 * The base computes face normals per vertex, bakes a transform into positions and normals, and
 * draws with the scene's BasicEffect. Update draws the mesh unlit in the colour the scene assigns
 * for hit testing. Draw sets tint, alpha, ambient light and one directional light. Both routes end
 * in DrawPasses, which applies cull and fill modes and draws every pass of every technique.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;

public abstract class ShadedMesh : SceneComponent
{
    /// <summary>
    /// Every three consecutive vertices form one triangle; vertices beyond the last multiple of
    /// three are not drawn or given normals.
    /// </summary>
    protected SkinnedVertex2[] vertices;
    protected VertexDeclaration vertexDeclaration;
    public bool lightingEnabled;
    protected CullMode cullMode = CullMode.CullCounterClockwiseFace;
    public FillMode fillMode = FillMode.Solid;

    protected abstract SkinnedVertex2[] CreateVertices();

    public override void Initialize(Scene scene)
    {
        vertexDeclaration = new VertexDeclaration(scene.GraphicsDevice, SkinnedVertex2.Declaration);
        ApplyTransform(Matrix.Identity);
    }

    public void ApplyTransform(Matrix transform)
    {
        // Vertices are rebuilt from CreateVertices on every call, so transforms replace each other
        // rather than accumulate. Normals are computed before the transform and then transformed
        // with the positions.
        vertices = CreateVertices();
        ComputeNormals();
        vertices = TransformVertices(vertices, transform);
    }

    private void ComputeNormals()
    {
        for (int triangle = 0; triangle < vertices.Length / 3; triangle++)
        {
            ComputeTriangleNormals(triangle);
        }
    }

    /// <summary>
    /// Each corner's normal is the cross product of its edges to the previous and next corner. In
    /// this rotating order all three corners get the same face normal.
    /// </summary>
    private void ComputeTriangleNormals(int triangle)
    {
        int first = triangle * 3;
        ComputeNormal(first, first + 1, first + 2);
        ComputeNormal(first + 1, first + 2, first);
        ComputeNormal(first + 2, first, first + 1);
    }

    private void ComputeNormal(int previous, int current, int next)
    {
        Vector3 toPrevious = vertices[previous].Position - vertices[current].Position;
        Vector3 toNext = vertices[next].Position - vertices[current].Position;
        vertices[current].Normal = Vector3.Cross(toPrevious, toNext);
        vertices[current].Normal.Normalize();
    }

    private SkinnedVertex2[] TransformVertices(SkinnedVertex2[] source, Matrix transform)
    {
        for (int i = 0; i < source.Length; i++)
        {
            source[i].Position = Vector3.Transform(source[i].Position, transform);
            // TransformNormal ignores translation; the result is renormalized because scaling in
            // the matrix changes its length.
            source[i].Normal = Vector3.TransformNormal(source[i].Normal, transform);
            source[i].Normal.Normalize();
        }
        return source;
    }

    public override void Update(Scene scene)
    {
        // The scene hands back a colour identifying this component for picking.
        Vector3 pickColor = scene.RegisterForHitTest(this);
        UpdateTarget(scene, pickColor);
    }

    public override void UpdateTarget(Scene scene, Vector3 pickColor)
    {
        scene.DefaultEffect.VertexColorEnabled = false;
        scene.DefaultEffect.DiffuseColor = pickColor;
        scene.DefaultEffect.Alpha = 1f;
        scene.DefaultEffect.LightingEnabled = false;
        scene.DefaultEffect.World = GetTransform();
        scene.DefaultEffect.View = scene.View;
        scene.DefaultEffect.Projection = scene.Projection;
        DrawPasses(scene);
    }

    public override void Draw(Scene scene)
    {
        scene.DefaultEffect.VertexColorEnabled = IsVisible;
        scene.DefaultEffect.DiffuseColor = Tint.ToVector3();
        scene.DefaultEffect.Alpha = GetAlpha();
        BasicEffect effect = scene.DefaultEffect;
        effect.EnableDefaultLighting();
        effect.LightingEnabled = lightingEnabled;
        // Directional diffuse is white minus ambient, so a face turned fully to the light sums to
        // white.
        effect.AmbientLightColor = new Vector3(scene.Light.AmbientLightIntencity);
        effect.DirectionalLight0.Enabled = true;
        effect.DirectionalLight0.DiffuseColor = Color.White.ToVector3() - effect.AmbientLightColor;
        effect.DirectionalLight0.SpecularColor = Color.Black.ToVector3();
        effect.DirectionalLight0.Direction = GetLightDirection(scene);
        effect.DirectionalLight1.Enabled = false;
        effect.DirectionalLight2.Enabled = false;
        scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;
        scene.DefaultEffect.World = GetTransform();
        scene.DefaultEffect.View = scene.View;
        scene.DefaultEffect.Projection = scene.Projection;
        DrawPasses(scene);
    }

    protected void DrawPasses(Scene scene)
    {
        BasicEffect effect = scene.DefaultEffect;
        // SaveState makes End restore the device state captured at Begin.
        effect.Begin(SaveStateMode.SaveState);
        scene.GraphicsDevice.RenderState.CullMode = cullMode;
        scene.GraphicsDevice.RenderState.FillMode = fillMode;
        scene.GraphicsDevice.VertexDeclaration = vertexDeclaration;
        for (int technique = 0; technique < effect.Techniques.Count; technique++)
        {
            for (int pass = 0; pass < effect.Techniques[technique].Passes.Count; pass++)
            {
                effect.Techniques[technique].Passes[pass].Begin();
                scene.GraphicsDevice.DrawUserPrimitives<SkinnedVertex2>(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3);
                effect.Techniques[technique].Passes[pass].End();
            }
        }
        // Fill mode is set back to solid so a wireframe mesh doesn't leave wireframe on for later
        // draws.
        scene.GraphicsDevice.RenderState.FillMode = FillMode.Solid;
        effect.End();
    }
}
