/*
 * Draws a marker at each corner of a Triangle held in camera space: each corner is rotated by the
 * camera rotation, moved by the camera position, and the model is drawn there at 0.05 scale.
 * Nothing is drawn while no camera is set, and joints must be set before the first draw with a
 * camera. Update is empty, so these markers do not register for hit testing the way the base
 * component's Update does.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;
using telriNor.SceneGraph;
using Camera = telriNor.Optics.Camera;

public sealed class CameraOverlay : ColoredModel
{
    Camera camera;

    Triangle joints;

    public Camera GetCamera()
    {
        return camera;
    }

    public void SetCamera(Camera aCamera)
    {
        camera = aCamera;
    }

    internal Triangle GetJoints()
    {
        return joints;
    }

    internal void SetJoints(Triangle aJoints)
    {
        joints = aJoints;
    }

    #region Constructions

    public CameraOverlay()
        : base(StringLookup.LoadString(-1634223680))
    {
    }

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        // Tint is set after base.Initialize because the base replaces Tint with the model effect's
        // diffuse colour.
        Tint = Color.Green;
    }

    #endregion

    #region SceneComponent Members

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        if (GetCamera() == null)
            return;

        LightingEnabled = true;
        // Lighting and alpha are set again on every draw, overriding whatever was there before.
        SetAlpha(0.75f);

        Draw(GetJoints().VertexA, scene);
        Draw(GetJoints().VertexB, scene);
        Draw(GetJoints().VertexC, scene);
    }

    void Draw(Vector3 aPoint, Scene scene)
    {
        Vector3 coordinate = Vector3.Transform(aPoint, GetCamera().Rotation) + GetCamera().Position;
        // The transform is set again for each corner right before the base draw, which reads it
        // through GetTransform.
        SetTransform(Matrix.CreateScale(0.05f) * Matrix.CreateTranslation(coordinate));
        base.Draw(scene);
    }

    #endregion
}
