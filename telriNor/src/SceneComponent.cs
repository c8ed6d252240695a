/*
 * Base for drawable scene objects: it holds a world transform (identity at construction), tint,
 * visibility and alpha, requires Update and Draw, and offers default hooks for subclasses to
 * override.
 */
using System;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public abstract class SceneComponent
{
    private Matrix transform;
    public abstract void Update(Scene scene);
    public abstract void Draw(Scene scene);
    public Color Tint = Color.White;
    public bool IsVisible = true;
    private float alpha = 1f;

    public SceneComponent()
    {
        this.SetTransform(Matrix.Identity);
    }
    public Matrix GetTransform()
    {
        return this.transform;
    }
    public void SetTransform(Matrix value)
    {
        this.transform = value;
    }
    public virtual float GetAlpha()
    {
        return this.alpha;
    }
    public virtual void SetAlpha(float value)
    {
        this.alpha = value;
    }
    public virtual void Initialize(Scene scene)
    {
    }
    public virtual void UpdateTarget(Scene scene, Vector3 cameraPos)
    {
    }
    public virtual bool IsPickable()
    {
        return false;
    }
    public virtual void Render(Scene scene, Func<Color> colorSource)
    {
        throw new NotSupportedException();
    }
    public virtual Vector3 GetLightDirection(Scene scene)
    {
        // The direction runs from the light to the component's origin; if the two coincide, the
        // vector has zero length and normalizing it yields NaN components.
        Vector3 direction = this.GetTransform().Translation - scene.Light.Position;
        direction.Normalize();
        return direction;
    }
}
