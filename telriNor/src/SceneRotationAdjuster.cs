using telriNor.SceneGraph;
using Microsoft.Xna.Framework;

/// <summary>
/// Scene node that carries a bone rotation handle for a character model
/// </summary>
internal sealed class SceneRotationAdjuster : SceneNodeBase
{
    public BoneRotationDragger refiner;

    public SceneRotationAdjuster(CharacterModel model) : base(model)
    {
        refiner = new BoneRotationDragger(model);
    }

    public override void RegisterScene(Scene scene)
    {
        // The dragger is bound to the scene before the base node registers.
        refiner.Initialize(scene);
        base.RegisterScene(scene);
    }

    public override void ApplyDefaults()
    {
        base.ApplyDefaults();
        refiner.Tint = DefaultSettings.Tint;
    }

    protected override void UpdateTransform()
    {
        // The base update runs first, so GetTransform returns the current node transform.
        base.UpdateTransform();
        // The handle is scaled to 70% and turned a quarter turn about Z. With XNA row-vector order
        // this local part applies before the node transform.
        var local = Matrix.CreateScale(0.7f) * Matrix.CreateRotationZ(MathHelper.PiOver2);
        refiner.SetTransform(local * GetTransform());
    }

    public override void OnSceneLoaded(Scene scene)
    {
        base.OnSceneLoaded(scene);
        refiner.Draw(scene);
    }

    public override void OnSceneUnloaded(Scene scene)
    {
        base.OnSceneUnloaded(scene);
        refiner.Update(scene);
    }
}
