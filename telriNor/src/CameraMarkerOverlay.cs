/*
 * Draws a camera model at each calibration camera's transform, with a red label C1, C2 and so on
 * at its projected screen point, and optionally faint copies at the per-frame cameras of Markers.
 * One ColoredModel is reused for every draw, so alpha and transform are reset before each use.
 * Update does nothing.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.Optics;
using Camera = telriNor.Optics.Camera;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework.Graphics;

public sealed class CameraMarkerOverlay : SceneComponent
{
    public List<Camera> Cameras;
    public AnimationFrame[] Markers;
    ColoredModel cameraModel;
    SpriteFont Font;
    public bool ShowMarkers;

    public CameraMarkerOverlay(List<Camera> cameras)
    {
        Cameras = cameras;
    }

    public override void Initialize(Scene scene)
    {
        cameraModel = new ColoredModel(scene.Content.Load<Model>(@"Resources\Models\camera_10x10x10"));
        cameraModel.CullMode = CullMode.None;
        // The overlay's Tint starts as the model's tint and is applied to the full-opacity
        // cameras; marker copies keep whatever tint was set last.
        Tint = cameraModel.Tint;
        Font = scene.Content.Load<SpriteFont>(@"Resources\Fonts\NumbersFont");
    }

    public override void Update(Scene scene)
    {

    }

    public override void Draw(Scene scene)
    {
        for (int i = 0; i < Cameras.Count; i++)
        {
            cameraModel.SetAlpha(1.0f);
            cameraModel.SetTransform(Cameras[i].Transform);
            cameraModel.Tint = Tint;
            cameraModel.Draw(scene);
            Vector3 screenPosition =
            scene.GraphicsDevice.Viewport.Project(Cameras[i].Position,
            scene.Projection, scene.View, Matrix.Identity);

            
            // Viewport.Project gives depth in Z; labels are drawn only when it lies strictly
            // between the near and far planes.
            if (screenPosition.Z > 0 && screenPosition.Z < 1)
            {
                string label = string.Format("C{0}", i + 1);
                // Each label gets its own Begin/End with SaveState so the 3D render states survive
                // the text pass.
                scene.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                scene.SpriteBatch.DrawString(Font, label, new Vector2(screenPosition.X, screenPosition.Y), Color.Red);
                scene.SpriteBatch.End();
            }
        }

        if (ShowMarkers && Markers != null)
        {
            for (int i = 0; i < Markers.Length; i++)
            {
                if (Markers[i].cameras != null)
                {
                    for (int j = 0; j < Markers[i].cameras.Count; j++)
                    {
                        cameraModel.SetTransform(Markers[i].cameras[j].Transform);
                        // Marker cameras are drawn at 30 percent opacity.
                        cameraModel.SetAlpha(0.3f);
                        cameraModel.Draw(scene);
                    }
                }
            }
        }
    }

}
