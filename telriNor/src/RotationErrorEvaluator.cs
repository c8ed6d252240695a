/*
 * Stores depth and back render-target arrays for an energy function, and in ComputeCollisions adds
 * a per-candidate pose term to each score before passing the scores to Discard. The weight for
 * rotation differences is refreshed for each frame from the base class's AverageDistance.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class RotationErrorEvaluator : EnergyFunctionBase {
    private CharacterModel mScene;
    private Character3D mCharacter;
    private Texture2D[] mDepth;
    private Texture2D[] mUser;
    private double mDistancesWeight = 1.0;

    public RotationErrorEvaluator(CharacterModel scene) {
        this.mScene = scene;
        this.mCharacter = scene.Character3D;
    }

    public override Texture2D[] GetRenderTargets() {
        return this.mDepth;
    }

    public override void SetRenderTargets(Texture2D[] value) {
        this.mDepth = value;
    }

    public override Texture2D[] GetBackTargets() {
        return this.mUser;
    }

    public override void SetBackTargets(Texture2D[] value) {
        this.mUser = value;
    }

    public override void PrepareFrame(int index, CharacterModel scene) {
        base.PrepareFrame(index, scene);
        // The weight scales with AverageDistance: an average of 2.0 gives 0.2.
        this.mDistancesWeight = 0.1 * AverageDistance;
    }

    public override void ComputeCollisions(AnimationFrame[] candidates, double[] scores) {
        for (int i = 0; i < candidates.Length; i++) {
            // Scores are accumulated with += onto whatever the array already holds.
            scores[i] += this.Evaluate(candidates[i].pose);
        }
        EnergyFunctionBase.Discard(scores);
    }

    private double Evaluate(Pose3D pose) {
        double score = 0.0;
        return score;
    }

    private double EvaluateRotation(Pose3D pose, Bone3D bone) {
        Quaternion current = this.GetCurrentFrame().pose.Rotations[bone.Index];
        Quaternion candidate = pose.Rotations[bone.Index];
        // The score is the shortest angle between the current frame's rotation of this bone and
        // the candidate's rotation, multiplied by the distance weight.
        double angle = SplineSmoother.GetShortestAngleBetween(current, candidate);
        double score = angle * this.mDistancesWeight;
        return score;
    }

    public override Texture2D GetOutputTexture() {
        return null;
    }
}
