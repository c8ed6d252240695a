/*
 * Scene node for a character model that owns a bone rotation dragger, passing scene registration,
 * default tint, transform updates, drawing and handle updates on to it.
 */
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;

/// <summary>
/// Scene node that carries a bone rotation handle for a character model
/// </summary>
internal sealed class SceneRotationAdjuster : SceneNodeBase
{
    public BoneRotationDragger dragger;

    public SceneRotationAdjuster(CharacterModel model) : base(model)
    {
        dragger = new BoneRotationDragger(model);
    }

    public override void RegisterScene(Scene scene)
    {
        // The dragger is initialized with the scene before the base node registers.
        dragger.Initialize(scene);
        base.RegisterScene(scene);
    }

    public override void ApplyDefaults()
    {
        base.ApplyDefaults();
        dragger.Tint = DefaultSettings.Tint;
    }

    protected override void UpdateTransform()
    {
        base.UpdateTransform();
        // Scales the dragger to 0.7 and turns it a quarter turn about Z, then places it with the
        // node's transform; with XNA's row-vector matrices the left factor applies first.
        var local = Matrix.CreateScale(0.7f) * Matrix.CreateRotationZ(MathHelper.PiOver2);
        dragger.SetTransform(local * GetTransform());
    }

    public override void DrawHandles(Scene scene)
    {
        base.DrawHandles(scene);
        dragger.Draw(scene);
    }

    public override void UpdateHandles(Scene scene)
    {
        base.UpdateHandles(scene);
        dragger.Update(scene);
    }
}
