/*
 * Draws a capsule as two end-cap models and a cylinder model, sized and placed from the Capsule
 * field within this component's transform. Capsule must be set and Initialize must have run before
 * Update or Draw. Both calls rebuild the part transforms, and Draw also copies this component's
 * tint and alpha onto every part.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation.Collision;

internal sealed class CapsuleVisual : SceneComponent
{
    private ColoredModel startCap;
    private ColoredModel endCap;
    private ColoredModel cylinderModel;

    public Capsule Capsule;
    public override void Initialize(Scene scene)
    {
        startCap = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223680)));
        endCap = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223680)));
        cylinderModel = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223651)));
    }
    private void Transform()
    {
        var caps = Matrix.CreateScale(Capsule.Radius * 2);
        startCap.SetTransform(caps * Matrix.CreateTranslation(Capsule.StartPoint) * GetTransform());
        endCap.SetTransform(caps * Matrix.CreateTranslation(Capsule.EndPoint) * GetTransform());
        // The half-unit lift along Y happens before scaling, so it becomes Height / 2; for
        // example, Height 2 lifts the cylinder by 1. The cylinder is then turned from +Y onto the
        // capsule direction and moved to StartPoint.
        cylinderModel.SetTransform(Matrix.CreateTranslation(0, 0.5f, 0) * Matrix.CreateScale(new Vector3(Capsule.Radius, Capsule.Height, Capsule.Radius)) * VectorMath.RotationMatrixBetween(Vector3.UnitY, Capsule.Direction) * Matrix.CreateTranslation(Capsule.StartPoint) * GetTransform());
    }

    public override void Update(Scene scene)
    {
        var hit = scene.RegisterForHitTest(this);
        UpdateTarget(scene, hit);
    }
    public override void UpdateTarget(Scene scene, Vector3 hit)
    {
        Transform();
        startCap.UpdateTarget(scene, hit);
        endCap.UpdateTarget(scene, hit);
        cylinderModel.UpdateTarget(scene, hit);
    }
    public override void Draw(Scene scene)
    {
        Transform();
        startCap.Tint = Tint;
        startCap.SetAlpha(GetAlpha());
        startCap.Draw(scene);
        endCap.Tint = Tint;
        endCap.SetAlpha(GetAlpha());
        endCap.Draw(scene);
        cylinderModel.Tint = Tint;
        cylinderModel.SetAlpha(GetAlpha());
        cylinderModel.Draw(scene);
    }
}
