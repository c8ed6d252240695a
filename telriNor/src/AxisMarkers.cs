/*
 * Draws an axis gizmo made of a translucent yellow arrow and two blue cones, all aimed along
 * AxisDirection and placed at this component's position. Initialize must run before Update or
 * Draw. Update and Draw both rebuild the transforms, so a change to AxisDirection shows on the
 * next frame. Update passes the scene's hit point for this component to every part.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;

public sealed class AxisMarkers : SceneComponent
{
    public ColoredModel MainArrow;
    private ColoredModel forwardCone;
    private ColoredModel backwardCone;
    public Vector3 AxisDirection = new Vector3(0f, 0f, 1f);

    public AxisMarkers() { }

    public override void Initialize(Scene scene)
    {
        MainArrow = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223694)));
        // Both cones load the same looked-up asset, and the backward one differs only by the half
        // turn added in UpdateTransforms.
        forwardCone = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223304)));
        backwardCone = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223304)));
        ConfigureModels();
    }

    public void ConfigureModels()
    {
        MainArrow.SetAlpha(0.5f);
        MainArrow.Tint = Color.Yellow;
        forwardCone.Tint = Color.Blue;
        backwardCone.Tint = Color.Blue;
    }

    private void UpdateTransforms(Scene scene)
    {
        Matrix rotation = VectorMath.RotationMatrixBetween(new Vector3(1f, 0f, 0f), AxisDirection);
        Matrix transform = GetTransform();
        // Only the translation of the component transform is kept, so its rotation and scale do
        // not affect the gizmo.
        rotation.Translation = transform.Translation;
        MainArrow.SetTransform(Matrix.CreateScale(0.03f) * rotation);
        Matrix coneScale = Matrix.CreateScale(0.2f);
        forwardCone.SetTransform(coneScale * rotation);
        backwardCone.SetTransform(coneScale * Matrix.CreateRotationY(MathHelper.Pi) * rotation);
    }

    public override void Update(Scene scene)
    {
        Vector3 hit = scene.RegisterForHitTest(this);
        UpdateTransforms(scene);
        MainArrow.UpdateTarget(scene, hit);
        forwardCone.UpdateTarget(scene, hit);
        backwardCone.UpdateTarget(scene, hit);
    }

    public override void Draw(Scene scene)
    {
        UpdateTransforms(scene);
        MainArrow.Draw(scene);
        forwardCone.Draw(scene);
        backwardCone.Draw(scene);
    }
}
