/*
 * Draws a model tinted violet and shrunk. Before both target updates and drawing, it multiplies a
 * uniform 0.02 scale in front of the current transform and then defers to the base model.
 */
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

internal sealed class ScaledModelDrawer : ColoredModel
{
    private Matrix _scale = Matrix.CreateScale(0.02f);

    public ScaledModelDrawer(Model model)
        : base(model)
    {
        // Copies the static color at construction, so changing highlightColor later affects only
        // drawers created afterward.
        Tint = highlightColor;
    }

    public static Color highlightColor = Color.Violet;

    public override void UpdateTarget(Scene scene, Vector3 deltaPosition)
    {
        // With XNA's row vectors, the scale applies before the existing transform, so the model
        // shrinks in its own space.
        SetTransform(_scale * GetTransform());
        base.UpdateTarget(scene, deltaPosition);
    }

    public override void Draw(Scene scene)
    {
        SetTransform(_scale * GetTransform());
        base.Draw(scene);
    }
}
