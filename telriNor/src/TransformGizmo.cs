/*
 * Draws and picks a rotation gizmo around the character's selected bone. The gizmo has a
 * translucent gray sphere, red, green and blue axis handles, and a cyan handle turned to face the
 * camera. Update and Draw each recompute the transforms first, so the gizmo follows the selection
 * and keeps roughly the same on-screen size. TrySelectHandle maps a picked component to a
 * direction in selectedDirection and highlights it.
 */
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class TransformGizmo : SceneComponent
{
    /// <summary>
    /// Set by TrySelectHandle: all ones for the sphere, a unit axis for an axis handle, or a unit
    /// vector in bone space for the view handle.
    /// </summary>
    public Vector3 selectedDirection;
    public ColoredModel sphereHandle;
    private BoneRotationDragger _xHandle;
    private BoneRotationDragger _yHandle;
    private BoneRotationDragger _zHandle;
    private BoneRotationDragger _viewHandle;
    private Character3D _character;
    /// <summary>
    /// Starts as the sphere's bounds. UpdateTransforms then rescales the radius to cover the
    /// enlarged view handle.
    /// </summary>
    private BoundingSphere _bounds;
    public Color highlightColor = Color.Orange;
    public Color hoverColor = Color.OrangeRed;

    public TransformGizmo(CharacterModel model)
    {
        sphereHandle = new ColoredModel(model.Content.Load<Model>(StringLookup.LoadString(-1634223680)));
        _xHandle = new BoneRotationDragger(model);
        _yHandle = new BoneRotationDragger(model);
        _zHandle = new BoneRotationDragger(model);
        _viewHandle = new BoneRotationDragger(model);
        sphereHandle.Initialize(model);
        _xHandle.Initialize(model);
        _yHandle.Initialize(model);
        _zHandle.Initialize(model);
        _viewHandle.Initialize(model);
        ApplyColors();
        _character = model.Character3D;
        // Taken after the sphere is initialized, so the unscaled sphere radius is the base value.
        _bounds = sphereHandle.GetBounds();
    }

    public BoundingSphere GetBounds()
    {
        return _bounds;
    }

    public void ApplyColors()
    {
        sphereHandle.SetAlpha(0.2f);
        sphereHandle.Tint = Color.Gray;
        _xHandle.Tint = Color.Red;
        _yHandle.Tint = Color.Green;
        _zHandle.Tint = Color.Blue;
        _viewHandle.Tint = Color.Cyan;
    }

    public bool TrySelectHandle(SceneComponent component, Vector3 point)
    {
        // Any other component type is never selected, and the method returns false.
        if (component is ColoredModel)
        {
            if (component == sphereHandle)
            {
                sphereHandle.Tint = highlightColor;
                sphereHandle.SetAlpha(0.2f);
                selectedDirection = Vector3.One;
                return true;
            }
            if (component == _xHandle)
            {
                _xHandle.Tint = highlightColor;
                selectedDirection = Vector3.UnitX;
                return true;
            }
            if (component == _yHandle)
            {
                _yHandle.Tint = highlightColor;
                selectedDirection = Vector3.UnitY;
                return true;
            }
            if (component == _zHandle)
            {
                _zHandle.Tint = highlightColor;
                selectedDirection = Vector3.UnitZ;
                return true;
            }
            if (component == _viewHandle)
            {
                _viewHandle.Tint = highlightColor;
                // The inverse of the bone's world rotation maps the picked point into bone space.
                // Normalizing keeps only its direction.
                Quaternion inverse = Quaternion.Inverse(_character.Selection.GetAbsoluteRotation());
                inverse.Normalize();
                selectedDirection = Vector3.Transform(point, inverse);
                selectedDirection.Normalize();
                return true;
            }
        }
        return false;
    }

    private void UpdateTransforms(Scene scene)
    {
        // The gizmo is placed at the selected bone's world transform every frame.
        SetTransform(_character.Selection.GetAbsoluteTransform());

        // Both points are unprojected at the same depth, so their difference lies in that plane,
        // across the view. For an 800 by 600 viewport the points are (400,300) and (200,150).
        Vector3 center = new Vector3(scene.DefaultViewport.Width / 2f, scene.DefaultViewport.Height / 2f, 0f);
        Vector3 halfway = 0.5f * center;
        Vector3 direction = scene.Unproject(halfway) - scene.Unproject(center);
        direction.Normalize();

        Vector3 origin = GetTransform().Translation;
        Vector3 edge = origin + direction * sphereHandle.GetBounds().Radius;
        // The length of the sphere's radius on screen, in pixels, at the gizmo's position.
        float projectedRadius = (scene.Project(edge) - scene.Project(origin)).Length();
        float targetRadius = scene.DefaultViewport.Width * 0.1f;
        // Scales the sphere so its radius covers 10% of the viewport width. For example, a width
        // of 800 targets 80 pixels, so a radius that projects to 40 pixels gets a scale of 2.
        float scale = targetRadius / projectedRadius;

        sphereHandle.SetTransform(Matrix.CreateScale(scale) * GetTransform());
        _xHandle.SetTransform(Matrix.CreateScale(scale) * GetTransform());
        // The Y and Z handles are the X handle turned 90 degrees, so they share its scale and
        // position.
        _yHandle.SetTransform(Matrix.CreateRotationZ(MathHelper.PiOver2) * _xHandle.GetTransform());
        _zHandle.SetTransform(Matrix.CreateRotationY(-MathHelper.PiOver2) * _xHandle.GetTransform());

        Matrix view = scene.View;
        // Dropping the translation before inverting leaves only the camera's orientation in world
        // space. The gizmo's position is then set as the translation.
        view.Translation = new Vector3(0f, 0f, 0f);
        view = Matrix.Invert(view);
        view = Matrix.CreateRotationY(-MathHelper.PiOver2) * view;
        view.Translation = GetTransform().Translation;

        // The view handle is drawn 17% larger than the other handles, and the bounds radius
        // follows that larger size.
        float viewScale = scale * 1.17f;
        _viewHandle.SetTransform(Matrix.CreateScale(viewScale) * view);
        _bounds.Radius = sphereHandle.GetBounds().Radius * viewScale;
    }

    public override void Update(Scene scene)
    {
        UpdateTransforms(scene);
        sphereHandle.Update(scene);
        _xHandle.Update(scene);
        _yHandle.Update(scene);
        _zHandle.Update(scene);
        _viewHandle.Update(scene);
    }

    public override void Draw(Scene scene)
    {
        // Transforms are recomputed here as well, so a camera change between Update and Draw still
        // draws the gizmo correctly.
        UpdateTransforms(scene);
        sphereHandle.Draw(scene);
        _xHandle.Draw(scene);
        _yHandle.Draw(scene);
        _zHandle.Draw(scene);
        _viewHandle.Draw(scene);
    }
}
