/*
 * Sets tighter geometric and approximation thresholds, then after each pose is applied aligns the
 * feet and toes and resets the hands.
 */
using telriNor.CharacterAnimation;

public sealed class PoseCorrector : PoseProcessorBase {
    protected override void Initialize(CharacterModel scene) {
        // These values are assigned before base.Initialize runs, so any use of them there sees
        // them.
        this.GeometricEpsilonSquared = 0.00001;
        this.ApproximationFactor = 0.0001f;
        base.Initialize(scene);
    }

    public override void OnPoseApplied(Pose3D pose) {
        this.AlignFeet(pose);
        this.AlignToes(pose);
        this.ResetHands(pose);
    }
}
