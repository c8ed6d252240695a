using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;

/// <summary>
/// Move gizmo: one arrow per world axis at the node's placement. Picking an arrow tints it and sets
/// Mask to its axis; HandleFKOrRotation puts the default tints back when the drag ends. Subclasses
/// place the node in ApplyPlacement. RegisterScene must run before the node is drawn.
/// </summary>
internal abstract class SceneNodeBase : SceneComponent
{
    protected static class DefaultSettings
    {
        public static readonly Color Tint = Color.Yellow;
    }

    private static readonly Vector3[] axes = { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
    private static readonly Color[] axisColors = { Color.Red, Color.Green, Color.Blue };
    private readonly ColoredModel[] arrows = new ColoredModel[3];
    private Vector3 size = Vector3.One;

    protected readonly Character3D Context;
    public Vector3 Mask;
    public Color ActiveTint = Color.Orange;

    protected SceneNodeBase(CharacterModel model)
    {
        Context = model.Character3D;
    }

    public virtual void RegisterScene(Scene scene)
    {
        for (int i = 0; i < arrows.Length; i++)
            arrows[i] = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223694)));
        ApplyDefaults();
    }

    public virtual void ApplyDefaults()
    {
        for (int i = 0; i < arrows.Length; i++)
            arrows[i].Tint = axisColors[i];
    }

    public bool IsMine(SceneComponent handler)
    {
        for (int i = 0; i < arrows.Length; i++)
        {
            if (handler == arrows[i])
            {
                arrows[i].Tint = ActiveTint;
                Mask = axes[i];
                return true;
            }
        }
        return false;
    }

    public void HandleFKOrRotation()
    {
        ApplyDefaults();
    }

    /// <summary>
    /// Arrow length and thickness, relative to the default size.
    /// </summary>
    protected void SetSize(float length, float thickness)
    {
        size = new Vector3(length, thickness, thickness);
    }

    /// <summary>
    /// By default the node sits at the character's root position.
    /// </summary>
    protected virtual void ApplyPlacement()
    {
        SetTransform(Matrix.CreateTranslation(Context.CurrentPose.Translation));
    }

    protected virtual void UpdateTransform()
    {
        ApplyPlacement();
        // The arrow model points along +X; each copy is turned onto its axis.
        for (int i = 0; i < arrows.Length; i++)
            arrows[i].SetTransform(Matrix.CreateScale(0.03f * size) * VectorMath.RotationMatrixBetween(Vector3.UnitX, axes[i]) * GetTransform());
    }

    public virtual void DrawHandles(Scene scene)
    {
        UpdateTransform();
        foreach (ColoredModel arrow in arrows)
            arrow.Draw(scene);
    }

    public virtual void UpdateHandles(Scene scene)
    {
        UpdateTransform();
        foreach (ColoredModel arrow in arrows)
            arrow.Update(scene);
    }

    public override void Draw(Scene scene)
    {
        DrawHandles(scene);
    }

    public override void Update(Scene scene)
    {
        UpdateHandles(scene);
    }
}
