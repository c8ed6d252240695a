/*
 * Adds a penalty to each frame's pose error when foot and toe joints drop below set heights above
 * Y = 0. For every frame with a pose, it builds world matrices only for the chains above the first
 * child of each toe. It then weighs how far the right and left foot and toe fall below the ankle
 * or toe height. The render and back target accessors just store the arrays they are given, and no
 * output texture is produced.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

internal sealed class FootHeightPenalty : EnergyFunctionBase
{
    private CharacterModel _model;
    private Character3D _character;
    private Texture2D[] _renderTargets;
    private Texture2D[] _backTargets;

    public FootHeightPenalty(CharacterModel model)
    {
        this._model = model;
        this._character = model.Character3D;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return this._renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] value)
    {
        this._renderTargets = value;
    }

    public override Texture2D[] GetBackTargets()
    {
        return this._backTargets;
    }

    public override void SetBackTargets(Texture2D[] value)
    {
        this._backTargets = value;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] poseErrors)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i].pose != null)
            {
                // Adds to the existing entry rather than replacing it; poseErrors needs at least
                // as many entries as frames.
                poseErrors[i] += ComputeError(frames[i].pose, ComputeBoneTransforms(frames[i].pose));
            }
        }
        Discard(poseErrors);
    }

    private Matrix[] ComputeBoneTransforms(Pose3D pose)
    {
        // Bones outside the two chains keep all-zero matrices, so their translation reads as the
        // origin.
        var matrixes = new Matrix[_model.Character3D.Bones.Count];
        matrixes[0] = Matrix.CreateFromQuaternion(pose.Rotations[0]);
        matrixes[0].Translation = _model.Character3D.Root.Offset;
        // The root's translation is its rest offset plus the pose's translation.
        matrixes[0].Translation += pose.Translation;

        // Each call walks up to the root first, so ancestors shared by both chains are computed
        // twice with the same result.
        ComputeBoneTransforms(pose, _model.Character3D.LToe.Children[0], matrixes);
        ComputeBoneTransforms(pose, _model.Character3D.RToe.Children[0], matrixes);

        return matrixes;
    }

    private void ComputeBoneTransforms(Pose3D pose, Bone3D bone, Matrix[] matrixes)
    {
        if (bone.Parent != null)
        {
            // The parent is handled first so its world matrix is ready before this bone multiplies
            // by it; a bone without a parent keeps the matrix already set.
            ComputeBoneTransforms(pose, bone.Parent, matrixes);
            matrixes[bone.Index] = Matrix.CreateFromQuaternion(pose.Rotations[bone.Index]);
            matrixes[bone.Index].Translation = bone.Offset;
            // Local rotation and offset times the parent's world matrix gives this bone's world
            // matrix in XNA's row-vector order.
            Matrix.Multiply(ref matrixes[bone.Index], ref matrixes[bone.Parent.Index], out matrixes[bone.Index]);
        }
    }

    private double ComputeError(Pose3D pose, Matrix[] matrixes)
    {
        if (pose == null)
        {
            pose = _character.CurrentPose;
        }

        double error = 0;

        // Feet weigh 10 and toes 5; for example, a right foot 0.02 below the ankle height adds 0.2
        // before scaling.
        error += 10 * PenalizeFloorGround(_character.RFoot, matrixes, _character.AnkleHeight);
        error += 10 * PenalizeFloorGround(_character.LFoot, matrixes, _character.AnkleHeight);
        error += 5 * PenalizeFloorGround(_character.RToe, matrixes, _character.ToeHeight);
        error += 5 * PenalizeFloorGround(_character.LToe, matrixes, _character.ToeHeight);

        // The weighted sum is scaled by 20 times the inherited AverageDistance.
        error *= 20 * AverageDistance;

        return error;
    }

    private double PenalizeFloorGround(Bone3D limb, Matrix[] matrixes, float threshold)
    {
        Vector3 limb_position = matrixes[limb.Index].Translation;
        float floor_distance = limb_position.Y;

        float distance = threshold - floor_distance;
        // Only joints below the threshold count: height 0.04 against 0.1 gives 0.06, and height
        // 0.2 gives zero.
        double penalty = Math.Max(distance, 0);

        return penalty;
    }
}
