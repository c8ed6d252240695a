using System;
using telriNor.MotionCapture;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Renders the calibration markers of a project and lets one be picked.
/// </summary>
public sealed class MarkerOverlay : SceneComponent
{
    /// <summary> Project to render. </summary>
    public Project project;
    /// <summary> Renderer of the marker instances. </summary>
    private MarkerRenderer renderer;
    /// <summary> Overlay of the current frame's marker point. </summary>
    private ViewportOverlay pointOverlay;
    /// <summary> Per-frame marker instances. </summary>
    private InstancedMeshRenderer.InstanceData[] instances;
    /// <summary> Frame picked last. </summary>
    private int selectedFrame;

    public override void Initialize(Scene scene)
    {
        renderer = new MarkerRenderer();
        renderer.Initialize(scene);
        pointOverlay = new ViewportOverlay();
        pointOverlay.Initialize(scene);
        base.Initialize(scene);
    }

    public override void Update(Scene scene)
    {
        if (project == null || !project.HasMarkers)
        {
            return;
        }
        // Every marker gets this overlay's hit-test id, so any marker pixel picks the overlay as a
        // whole; the frame index is resolved later in Render.
        Vector3 pickId = scene.RegisterForHitTest(this);
        Vector4 pickColor = new Vector4(pickId, 1f);
        UpdateInstances();
        for (int i = 0; i < instances.Length; i++)
        {
            if (instances[i].Tint.W > 0f)
            {
                instances[i].Tint = pickColor;
            }
        }
        renderer.DrawUnlit(scene, instances);
    }

    public override bool IsPickable()
    {
        return true;
    }

    public override void Render(Scene scene, Func<Color> readPixel)
    {
        UpdateInstances();
        for (int i = 0; i < instances.Length; i++)
        {
            // Only instances with positive alpha get an index colour. Frames without a marker
            // point or outside the region of interest keep alpha zero and are never given one.
            if (instances[i].Tint.W > 0f)
            {
                Color color = EncodeIndex(i);
                instances[i].Tint = new Vector4(color.ToVector3(), 1f);
            }
        }
        renderer.DrawUnlit(scene, instances);
        // The pixel is read after the draw. A red value of zero means no marker was hit, and the
        // current frame becomes the selection.
        Color picked = readPixel();
        SetSelectedFrame(picked.R != 0 ? DecodeIndex(picked) : project.CurrentFrame);
    }

    /// <summary>
    /// Encodes a frame index as a pick color; a red value of zero means no marker.
    /// </summary>
    private Color EncodeIndex(int index)
    {
        // Red carries 1 plus the top bits, so a marker never encodes to red zero. For example,
        // index 70000 gives (2, 17, 112) and decodes back to 65536 + 4352 + 112. Indices must stay
        // below 255 × 65536 or the red byte wraps.
        return new Color((byte)(1 + (index >> 16)), (byte)(index >> 8), (byte)index);
    }

    /// <summary>
    /// Decodes a frame index from a pick color.
    /// </summary>
    private int DecodeIndex(Color color)
    {
        return ((color.R - 1) << 16) + (color.G << 8) + color.B;
    }

    /// <summary>
    /// Returns the frame picked last.
    /// </summary>
    public int GetSelectedFrame()
    {
        return selectedFrame;
    }

    private void SetSelectedFrame(int frame)
    {
        selectedFrame = frame;
    }

    public override void Draw(Scene scene)
    {
        if (project == null || !project.HasMarkers)
        {
            return;
        }
        UpdateInstances();
        DrawSelectedPoint(scene);
        renderer.DrawLit(scene, instances);
    }

    /// <summary>
    /// Updates the position, size and color of every marker instance.
    /// </summary>
    private void UpdateInstances()
    {
        if (project.CalibrationFrames == null)
        {
            return;
        }
        // Reallocated only when the frame count changes; otherwise the array is reused between
        // calls.
        if (instances == null || instances.Length != project.Frames.Length)
        {
            instances = new InstancedMeshRenderer.InstanceData[project.Frames.Length];
        }
        for (int i = 0; i < project.CalibrationFrames.Length; i++)
        {
            instances[i].World = Matrix.Identity;
            // Frames without a marker point keep an identity transform and a zero tint.
            instances[i].Tint = Vector4.Zero;
            if (project.CalibrationFrames[i].Points != null)
            {
                Vector3 scale = new Vector3(1f);
                Color color;
                float alpha = 1f;
                if (project.CalibrationFrames[i].IsActive)
                {
                    // Counts the cameras for which IsFlagSet reports false.
                    int visibleCount = 0;
                    for (int camera = 0; camera < project.Cameras.Count; camera++)
                    {
                        if (!project.CalibrationFrames[i].IsFlagSet(camera))
                        {
                            visibleCount++;
                        }
                    }
                    // GreenYellow when fewer than all cameras are counted, Green when all are.
                    // With more than two cameras, two or fewer counted dims the marker to 0.3.
                    color = visibleCount < project.Cameras.Count ? Color.GreenYellow : Color.Green;
                    alpha = visibleCount > 2 || project.Cameras.Count <= 2 ? 1f : 0.3f;
                    if (project.CalibrationFrames[i].IsLocked)
                    {
                        color = Color.Orange;
                        scale = new Vector3(4f, 1f, 4f);
                    }
                }
                else
                {
                    color = Color.Red;
                    alpha = 0.3f;
                }
                // Checked after the IsActive branch, so Dirty overrides its colour, alpha and scale.
                if (project.CalibrationFrames[i].Dirty)
                {
                    color = Color.Yellow;
                    alpha = 1f;
                    scale = new Vector3(2f);
                }
                // The current frame turns blue over any earlier colour and grows by one on each
                // axis.
                if (i == project.CurrentFrame)
                {
                    color = Color.Blue;
                    scale += new Vector3(1f);
                }
                // Applied last, so frames outside the region of interest are always hidden with
                // zero scale and zero alpha.
                if (i < project.RegionOfInterest.BeginFrame || i >= project.RegionOfInterest.EndFrame)
                {
                    scale = Vector3.Zero;
                    alpha = 0f;
                }
                instances[i].World = Matrix.CreateScale(scale) * Matrix.CreateTranslation(project.CalibrationFrames[i].Position);
                instances[i].Tint = new Vector4(color.ToVector3(), alpha);
            }
        }
    }

    /// <summary>
    /// Draws the marker point of the current frame in the current camera's view.
    /// </summary>
    private void DrawSelectedPoint(Scene scene)
    {
        // Assumes CurrentFrame indexes CalibrationFrames, and CurrentCameraIndex indexes both
        // Cameras and the frame's point array.
        if (project.CalibrationFrames != null && project.CalibrationFrames[project.CurrentFrame].Points != null)
        {
            telriNor.Optics.Camera camera = project.Cameras[project.CurrentCameraIndex];
            Vector2 point = project.CalibrationFrames[project.CurrentFrame].Points[project.CurrentCameraIndex];
            pointOverlay.SetFromPoint(point, camera.ResolutionWidth, camera.ResolutionHeight);
            pointOverlay.SetTransform(GetTransform());
            // Light green only when IsActive holds and IsFlagSet is false for the current camera; red
            // otherwise.
            pointOverlay.Tint = project.CalibrationFrames[project.CurrentFrame].IsActive && !project.CalibrationFrames[project.CurrentFrame].IsFlagSet(project.CurrentCameraIndex) ? Color.LightGreen : Color.Red;
            pointOverlay.Draw(scene);
        }
    }

    /// <summary>
    /// Renders marker instances with a mirrored mesh.
    /// </summary>
    private sealed class MarkerRenderer : InstancedMeshRenderer
    {
        public MarkerRenderer()
        {
            cullMode = CullMode.CullCounterClockwiseFace;
            lightingEnabled = true;
        }

        protected override SkinnedVertex2[] CreateVertices()
        {
            return MirroredMeshSource.BuildMirroredVertices();
        }
    }
}
