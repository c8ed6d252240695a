/*
 * Keeps a set of attached cameras rigidly tied to a reference camera, the last entry of
 * cameraIndices, across a calibration run. Start records each attached camera's rotation and
 * position in the reference camera's local frame before the base step starts. OnCompleted first
 * applies the best solution, then places the attached cameras at the same offsets from the
 * reference camera's new pose.
 */
using Microsoft.Xna.Framework;
using telriNor.MotionCapture;

internal sealed class StoredPoseReplayer : CameraCalibrationStep
{
    private readonly int[] attachedCameraIndices;
    private readonly Vector3[] positionOffsets;
    private readonly Quaternion[] rotationOffsets;

    public StoredPoseReplayer(Project project, CharacterModel characterModel, int frameUpdateInterval, float errorThreshold, int[] cameraIndices, int[] attachedCameraIndices)
        : base(project, characterModel, frameUpdateInterval, errorThreshold, cameraIndices)
    {
        this.attachedCameraIndices = attachedCameraIndices;
        this.positionOffsets = new Vector3[attachedCameraIndices.Length];
        this.rotationOffsets = new Quaternion[attachedCameraIndices.Length];
    }

    public override void Start()
    {
        var referenceIndex = this.cameraIndices[this.cameraIndices.Length - 1];
        var common = this.project.Cameras[referenceIndex];
        var cr = common.Rotation;
        var cri = Quaternion.Inverse(cr);
        var cp = common.Position;
        for (var vi = 0; vi < attachedCameraIndices.Length; vi++)
        {
            var cam = this.project.Cameras[attachedCameraIndices[vi]];
            this.rotationOffsets[vi] = cri * cam.Rotation;
            // The position difference is rotated into the reference frame; e.g. a reference at
            // (1,0,0) with identity rotation and a camera at (3,0,0) give (2,0,0).
            this.positionOffsets[vi] = Vector3.Transform(cam.Position - cp, cri);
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
        for (var vi = 0; vi < attachedCameraIndices.Length; vi++)
        {
            var cam = this.project.Cameras[attachedCameraIndices[vi]];
            cam.Rotation = cr * this.rotationOffsets[vi];
            // Continuing that example, if the reference ends at the origin turned 90° about Y, the
            // camera lands at (0,0,-2).
            cam.Position = cp + Vector3.Transform(this.positionOffsets[vi], cr);
        }

        CameraCalibrator.AllocateCameraResults(this.project);
        this.UpdateCalibrationFrames(false);
        this.host.ProgressIndicator.SetEnabled(false);
        this.RepaintView();
        base.OnCompleted();
    }
}
