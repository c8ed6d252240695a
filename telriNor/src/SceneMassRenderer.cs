using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation;

/// <summary>
/// Draws a bone's MassObject as a body of the object's size (Size holds half extents), placed by
/// the object's transform in the component's transform space.
/// </summary>
internal sealed class SceneMassRenderer : SceneComponent
{
    private MassObject massObject;
    private ColoredModel massModel;

    public SceneMassRenderer(MassObject massObject)
    {
        this.massObject = massObject;
    }

    public override void Initialize(Scene scene)
    {
        massModel = new ColoredModel(scene.Content.Load<Model>(@"Resources\Models\sphere_100x100x100"));
    }

    private void Transform()
    {
        // The model is 100 units across, so 0.02 × half extent gives the full size.
        massModel.SetTransform(Matrix.CreateScale(massObject.Size * 0.02f) * massObject.Transform * GetTransform());
    }

    public override void Update(Scene scene)
    {
        UpdateTarget(scene, scene.RegisterForHitTest(this));
    }

    public override void UpdateTarget(Scene scene, Vector3 hit)
    {
        Transform();
        massModel.UpdateTarget(scene, hit);
    }

    public override void Draw(Scene scene)
    {
        Transform();
        massModel.Tint = Tint;
        massModel.SetAlpha(GetAlpha());
        massModel.Draw(scene);
    }
}
