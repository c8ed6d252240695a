/*
 * Scores candidate poses against the control points of the current animation frame. The
 * constructor fixes per-bone weights once. ComputeCollisions then reads the frame's positions and
 * scales and adds one score per hypothesis to the caller's array. A score is the weighted sum of
 * squared distances from each bone's absolute translation to its control point, plus a pose prior
 * term. The texture accessors only store and return the arrays they are given, and no output
 * texture is produced.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Linq;

using telriNor.CharacterAnimation;
using Vector3 = Microsoft.Xna.Framework.Vector3;

public sealed class PoseFitness : EnergyFunctionBase
{
    private readonly CharacterModel model;
    private readonly float[] boneWeights;
    private Vector3[] controlPoints;
    private float?[] controlPointWeights;
    private Texture2D[] silhouettes,depthmaps;

    public PoseFitness(CharacterModel model)
    {
        this.model = model;
        boneWeights = ComputeBoneWeights(model.Character3D);
    }

    public override Texture2D[] GetRenderTargets()
    {
        return silhouettes;
    }
    public override void SetRenderTargets(Texture2D[] value)
    {
        silhouettes = value;
    }
    public override Texture2D[] GetBackTargets()
    {
        return depthmaps;
    }
    public override void SetBackTargets(Texture2D[] value)
    {
        depthmaps = value;
    }
    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    /// <summary>
    /// Bones not listed here keep the default 0 and add nothing to the score, e.g. Head. Feet and
    /// toes weigh 2, so a foot 0.1 away from its point adds 2 × 0.01 = 0.02, against 0.01 for a
    /// hand.
    /// </summary>
    public static float[] ComputeBoneWeights(Character3D character)
    {
        var weights = new float[character.Bones.Count];

        weights[character.Root.Index] = 1.0f;
        weights[character.LowerSpine.Index] = 1.0f;
        weights[character.MiddleSpine.Index] = 1.0f;
        weights[character.Chest.Index] = 1.0f;
        weights[character.Neck.Index] = 1.0f;
        weights[character.LShoulder.Index] = 1.0f;
        weights[character.RShoulder.Index] = 1.0f;
        weights[character.LForearm.Index] = 1.0f;
        weights[character.RForearm.Index] = 1.0f;
        weights[character.LHand.Index] = 1.0f;
        weights[character.RHand.Index] = 1.0f;

        weights[character.LThigh.Index] = 1.0f;
        weights[character.RThigh.Index] = 1.0f;
        weights[character.LShin.Index] = 1.0f;
        weights[character.RShin.Index] = 1.0f;
        weights[character.LFoot.Index] = 2.0f;
        weights[character.RFoot.Index] = 2.0f;
        weights[character.LToe.Index] = 2.0f;
        weights[character.RToe.Index] = 2.0f;

        return weights;
    }


    /// <summary>
    /// Control points are refreshed here before any evaluation, so EvaluateFitness depends on this
    /// call order. Scores are added with +=, so the caller must initialise result, and result needs
    /// at least as many entries as hypotheses.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] hypotheses, double[] result)
    {
        controlPoints = GetCurrentFrame().positions;
        controlPointWeights = GetCurrentFrame().scales;

        for (int i = 0; i < hypotheses.Length; i++)
            result[i] += EvaluateFitness(hypotheses[i].pose);
    }

    private double EvaluateFitness(Pose3D pose)
    {
        var matrices = model.Character3D.ToAbsolutePose(pose);

        //Weighted sum of squared distance from each bone
        double fitness = 0.0;

        // controlPoints is indexed by bone index and must hold at least Bones.Count entries.
        for (int i = 0; i < model.Character3D.Bones.Count; i++)
            fitness += boneWeights[i] * Vector3.DistanceSquared(matrices[i].Translation, controlPoints[i]);


        // The prior is added unweighted on top of the distance term.
        double priorFitness = PoseFitnessTerm.ComputePoseError(model.Character3D, pose, GetCurrentFrame());

        return fitness + priorFitness;
    }
}
