using telriNor.CharacterAnimation;

public sealed class PoseCorrector : PoseProcessorBase {
    protected override void Initialize(CharacterModel scene) {
        // These are set before base.Initialize, so that call already runs with these tolerances.
        this.EvaluateDistancesTolerance = 0.00001;
        this.NewCandidatesDistances = 0.0001f;
        base.Initialize(scene);
    }

    public override void ApplyPoseCorrection(Pose3D pose) {
        this.AlignFeet(pose);
        this.AlignToes(pose);
        this.ResetHands(pose);
    }
}
