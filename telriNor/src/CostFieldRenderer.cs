/*
 * Scores poses by how far each joint rotation goes past its bone's limit. No rendering happens
 * here: the depth and color texture arrays are only stored and returned for the base interface,
 * and no output texture is produced. ComputeCollisions adds one score per pose into the caller's
 * costs array.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using telriNor.CharacterAnimation;

public sealed class CostFieldRenderer : EnergyFunctionBase
{
    private CharacterModel _game;

    private Character3D _character3D;

    private Texture2D[] _depthTextures;
    private Texture2D[] _colorTextures;

    public CostFieldRenderer(CharacterModel game)
    {
        _game = game;
        _character3D = game.Character3D;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return _depthTextures;
    }

    public override void SetRenderTargets(Texture2D[] textures)
    {
        _depthTextures = textures;
    }

    public override Texture2D[] GetBackTargets()
    {
        return _colorTextures;
    }

    public override void SetBackTargets(Texture2D[] textures)
    {
        _colorTextures = textures;
    }

    public override void ComputeCollisions(AnimationFrame[] poses, double[] costs)
    {
        for (int i = 0; i < poses.Length; i++)
        {
            // costs must hold at least poses.Length entries, and the score is added, so values
            // already in costs are kept.
            costs[i] += CalculateWeightedFunctionOfRotation(poses[i].pose);
        }

        Discard(costs);
    }

    private double CalculateWeightedFunctionOfRotation(Pose3D pose)
    {
        double cost = 0;
        // A null pose means the character's current pose is scored.
        if (pose == null)
            pose = _character3D.CurrentPose;

        double globalScale = 10d * AverageDistance;
        for (int i = 1; i < pose.Rotations.Length; i++)
        {
            // Index 0 is skipped, and Bones must have at least as many entries as Rotations. Atan
            // keeps each bone's term below π/2 times globalScale: a limit cost of 0 adds 0, and a
            // cost of 0.1 adds atan(1) ≈ 0.785 × 10 × AverageDistance.
            double currentCost = _character3D.Bones[i].Limit.GetCostOfRotation(pose.Rotations[i]);
            double weightedCost = System.Math.Atan(currentCost * 10d) * globalScale;
            cost += weightedCost;
        }

        return cost;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }
}
