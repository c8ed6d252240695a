/*
 * Runs the base initialization, then tightens the arm and leg radii to 0.0001.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

internal sealed class StrictCostConfig : CostWeightBase
{
    protected override void Initialize(CharacterModel model)
    {
        base.Initialize(model);
        this.armRadius = 0.0001f;
        this.legRadius = 0.0001f;
    }
}
