using Microsoft.Xna.Framework;
using telriNor.MotionCapture;

/// <summary>
/// Keeps the listed cameras rigidly attached to the reference camera, which is the last entry of
/// cameraIndices, while the base calibration moves that reference camera.
/// </summary>
internal sealed class StoredPoseReplayer : CameraCalibrationStep
{
    private readonly int[] 共通カメラビューIndexes;
    private readonly Vector3[] offsetsFromVanishingPoints;
    private readonly Quaternion[] offsetsFromVanishingDirections;

    public StoredPoseReplayer(Project project, CharacterModel characterModel, int skipTagCount, float maxKeyPointsOffset, int[] 合成時にスキップするビューIndexes, int[] 共通カメラビューIndexes)
        : base(project, characterModel, skipTagCount, maxKeyPointsOffset, 合成時にスキップするビューIndexes)
    {
        this.共通カメラビューIndexes = 共通カメラビューIndexes;
        this.offsetsFromVanishingPoints = new Vector3[共通カメラビューIndexes.Length];
        this.offsetsFromVanishingDirections = new Quaternion[共通カメラビューIndexes.Length];
    }

    public override void Start()
    {
        // Offsets are stored in the reference camera's local frame, so they stay valid after any
        // rigid move of it.
        var 共通カメラビューIndex = this.cameraIndices[this.cameraIndices.Length - 1];
        var common = this.project.Cameras[共通カメラビューIndex];
        var cr = common.Rotation;
        var cri = Quaternion.Inverse(cr);
        var cp = common.Position;
        for (var vi = 0; vi < 共通カメラビューIndexes.Length; vi++)
        {
            var cam = this.project.Cameras[共通カメラビューIndexes[vi]];
            // The relative rotation is inverse(reference) * camera, so reference * offset gives
            // the camera rotation back.
            this.offsetsFromVanishingDirections[vi] = cri * cam.Rotation;
            this.offsetsFromVanishingPoints[vi] = Vector3.Transform(cam.Position - cp, cri);
        }

        CameraCalibrator.ResetFrameStats(this.project);
        base.Start();
    }

    protected override void OnCompleted()
    {
        this.calibrationModel.ApplyBestSolution();

        var common = this.project.Cameras[this.cameraIndices[this.cameraIndices.Length - 1]];
        var cr = common.Rotation;
        var cp = common.Position;
        for (var vi = 0; vi < 共通カメラビューIndexes.Length; vi++)
        {
            var cam = this.project.Cameras[共通カメラビューIndexes[vi]];
            // This is the inverse of the capture in Start, applied to the reference camera's new
            // pose.
            cam.Rotation = cr * this.offsetsFromVanishingDirections[vi];
            cam.Position = cp + Vector3.Transform(this.offsetsFromVanishingPoints[vi], cr);
        }

        CameraCalibrator.AllocateCameraResults(this.project);
        this.UpdateCalibrationFrames(false);
        this.host.ProgressIndicator.SetEnabled(false);
        this.RepaintView();
        base.OnCompleted();
    }
}
