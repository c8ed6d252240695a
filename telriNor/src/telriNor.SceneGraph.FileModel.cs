/*
 * Draws an XNA Model with a tint, an alpha, a cull mode and one directional light, and can also
 * draw it in a flat hit-test colour. Initialize loads the model by asset name when none was passed
 * in, takes tint and alpha from the first mesh's first effect, and merges all mesh bounding
 * spheres into bounds. Update registers the component with the scene for hit testing and at once
 * draws it in the colour returned. Draw turns on alpha blending, sets the cull mode, and
 * configures the BasicEffect of every mesh part before drawing each mesh.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;
using telriNor.SceneGraph;

/// <summary>
/// 모델을 색상과 조명으로 그리는 장면 요소.
/// </summary>
public class ColoredModel : SceneComponent
{
    protected Model Model;

    protected string AssetName;

    private BoundingSphere bounds;

    public bool LightingEnabled = true;

    public CullMode CullMode = Microsoft.Xna.Framework.Graphics.CullMode.CullCounterClockwiseFace;

    /// <summary>
    /// 메모리 할당을 수행하고 <see cref="ColoredModel"/> 클래스의 새 인스턴스 자료를
    /// 초기화 합니다.
    /// </summary>
    /// <param name="fileName">모델을 읽을 자산 이름.</param>
    public ColoredModel(string fileName)
    {
        AssetName = fileName;
    }

    /// <summary>
    /// 메모리 할당을 수행하고 <see cref="ColoredModel"/> 클래스의 
    /// 새 인스턴스 자료를 초기화 합니다.
    /// </summary>
    /// <param name="model">가시화 노드에 새로 연결할 모델.</param>
    public ColoredModel(Model model)
    {
        Model = model;
    }

    public BoundingSphere GetBounds()
    {
        return bounds;
    }

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);

        // A model passed to the constructor is kept as is; only a component built from an asset
        // name loads here.
        if (Model == null)
            Model = scene.Content.Load<Model>(AssetName);

        // The cast requires the first mesh's first effect to be a BasicEffect; its colour and
        // alpha become the starting Tint and alpha.
        BasicEffect effect = (BasicEffect)Model.Meshes[0].Effects[0];
        Tint = new Color(effect.DiffuseColor);
        SetAlpha(effect.Alpha);

        bounds = new BoundingSphere();

        foreach (ModelMesh mesh in Model.Meshes)
            bounds = BoundingSphere.CreateMerged(bounds, mesh.BoundingSphere);
    }

    public override void UpdateTarget(Scene scene, Vector3 aHitColor)
    {
        foreach (ModelMesh mesh in Model.Meshes)
        {
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                BasicEffect effect = part.Effect as BasicEffect;
                effect.World = GetTransform();
                effect.View = scene.View;
                effect.Projection = scene.Projection;
                effect.DiffuseColor = aHitColor;
                // Full alpha and no lighting make every pixel exactly aHitColor, which the hit
                // test depends on.
                effect.Alpha = 1f;
                effect.LightingEnabled = false;
            }

            mesh.Draw();
        }
    }

    public override void Update(Scene scene)
    {
        Vector3 hitColor = scene.RegisterForHitTest(this);
        UpdateTarget(scene, hitColor);
    }

    public override void Draw(Scene scene)
    {
        // These render states are left set after Draw returns.
        scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;
        scene.GraphicsDevice.RenderState.SourceBlend = Blend.SourceAlpha;
        scene.GraphicsDevice.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
        scene.GraphicsDevice.RenderState.CullMode = CullMode;

        foreach (ModelMesh mesh in Model.Meshes)
        {
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                BasicEffect effect = part.Effect as BasicEffect;
                effect.World = GetTransform();
                effect.View = scene.View;
                effect.Projection = scene.Projection;
                effect.Alpha = GetAlpha();
                effect.DiffuseColor = Tint.ToVector3();
                // EnableDefaultLighting turns lighting on, so LightingEnabled is applied after it
                // to keep the component's own setting.
                effect.EnableDefaultLighting();
                effect.LightingEnabled = LightingEnabled;
                effect.AmbientLightColor = new Vector3(scene.Light.AmbientLightIntencity);
                effect.DirectionalLight0.Enabled = true;
                // Directional diffuse is white minus ambient, so a surface facing the light gets 1
                // per channel in total: ambient 0.3 leaves 0.7 diffuse.
                effect.DirectionalLight0.DiffuseColor = Color.White.ToVector3() - effect.AmbientLightColor;
                effect.DirectionalLight0.SpecularColor = Color.Black.ToVector3();
                effect.DirectionalLight0.Direction = GetLightDirection(scene);
                // Only the first directional light stays on; the other two set up by
                // EnableDefaultLighting are switched off, and specular is black.
                effect.DirectionalLight1.Enabled = false;
                effect.DirectionalLight2.Enabled = false;
            }

            mesh.Draw();
        }
    }
}
