using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using telriNor;
using telriNor.SceneGraph;
using telriNor.Optics;
using Camera = telriNor.Optics.Camera;
using telriNor.MotionCapture;

using calnoTro;

/// <summary>
/// Draws five copies of its model per calibration marker (centre and four corners), placed in each
/// camera's frame and tinted by visibility.
/// </summary>
public sealed class CalibrationOverlay : ColoredModel
{
    private Project _project;
    private bool _showOverlay;

    public CalibrationOverlay()
        : base(StringLookup.LoadString(-1634223680))
    {
    }

    public Project GetProject()
    {
        return _project;
    }

    public void SetProject(Project project)
    {
        _project = project;
    }


    public override void Update(Scene scene)
    {
    }

    public bool GetShowOverlay()
    {
        return _showOverlay;
    }

    public void SetShowOverlay(bool showOverlay)
    {
        _showOverlay = showOverlay;
    }

    public override void Draw(Scene scene)
    {
        if (GetProject() == null)
            return;

        var currentFrame = GetCurrentFrame();
        // Frame quality is computed once per draw and shared by every camera's markers.
        var isGoodFrame = KinectCalibrationStatistics.IsGoodFrame(currentFrame);

        // With the overlay on, markers for every camera are drawn; otherwise only those of the
        // current camera.
        if (GetShowOverlay())
        {
            for (var cameraIndex = 0; cameraIndex < GetProject().Cameras.Count; cameraIndex++)
                DrawMarkersForFrame(scene, cameraIndex, isGoodFrame);
        }
        else
        {
            var currentCameraIndex = GetProject().CurrentCameraIndex;
            DrawMarkersForFrame(scene, currentCameraIndex, isGoodFrame);
        }
    }

    private void DrawMarkersForFrame(Scene scene, int currentCameraIndex, bool isGoodFrame)
    {
        if (GetProject() == null)
            return;

        var currentFrame = GetCurrentFrame();
        var markersForCurrentCamera = currentFrame?.ChildCache != null && currentFrame.ChildCache.Length > currentCameraIndex && currentCameraIndex >= 0
            ? currentFrame.ChildCache[currentCameraIndex]
            : null;

        if (markersForCurrentCamera == null || markersForCurrentCamera.Length == 0)
            return;

        // VisibilityCache is indexed without a length check, so when non-null it must have an
        // entry for every camera that ChildCache has.
        var visibility = currentFrame.VisibilityCache != null
            ? currentFrame.VisibilityCache[currentCameraIndex]
            : null;

        var currentCameraInfo = GetProject().Cameras[currentCameraIndex];

        LightingEnabled = true;
        SetAlpha(0.75f);

        for (var markerIndex = 0; markerIndex < markersForCurrentCamera.Length; markerIndex++)
        {
            // A missing or short visibility array counts the marker as visible.
            var isHidden = visibility != null && visibility.Length > markerIndex && !visibility[markerIndex];

            var marker = markersForCurrentCamera[markerIndex];
            // Visible markers are red; hidden ones are green on a good frame and yellow otherwise.
            Tint = !isHidden ? Color.Red : (isGoodFrame ? Color.Green : Color.Yellow);

            DrawMarker(marker.origin, currentCameraInfo, scene);

            // Corners are origin ± axisU*halfSizeU ± axisV*halfSizeV, giving all four sign
            // combinations.
            DrawMarker(marker.origin - marker.axisU * marker.halfSizeU - marker.axisV * marker.halfSizeV, currentCameraInfo, scene);
            DrawMarker(marker.origin - marker.axisU * marker.halfSizeU + marker.axisV * marker.halfSizeV, currentCameraInfo, scene);
            DrawMarker(marker.origin + marker.axisU * marker.halfSizeU - marker.axisV * marker.halfSizeV, currentCameraInfo, scene);
            DrawMarker(marker.origin + marker.axisU * marker.halfSizeU + marker.axisV * marker.halfSizeV, currentCameraInfo, scene);
        }
    }

    private void DrawMarker(Vector3d position, Camera currentCameraInfo, Scene scene)
    {
        var v3 = new Vector3((float)position.X, (float)position.Y, (float)position.Z);

        // Marker positions are camera-relative; rotating by the camera and adding its position
        // puts them in world space.
        v3 = Vector3.Transform(v3, currentCameraInfo.Rotation) + currentCameraInfo.Position;

        // Scale comes before translation, so the model shrinks to 5% about its own origin before
        // being moved.
        SetTransform(Matrix.CreateScale(0.05f) * Matrix.CreateTranslation(v3));
        base.Draw(scene);
    }

    private CalibrationFrame GetCurrentFrame()
    {
        // Null when there are no frames or CurrentFrame falls outside them.
        if (GetProject()?.CalibrationFrames == null || GetProject()?.CalibrationFrames.Length <= GetProject()?.CurrentFrame || GetProject()?.CurrentFrame < 0)
            return null;

        return GetProject()?.CalibrationFrames[GetProject().CurrentFrame];
    }
}
