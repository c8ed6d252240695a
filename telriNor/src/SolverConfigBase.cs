/*
 * Base solver settings that allow ten samples per parameter and cap iterations at 60. Initialize
 * builds a zero-tolerance PoseTracker without adding bones, and InitializeLimbs narrows the radii
 * and twist limit after the base setup.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

internal abstract class SolverConfigBase : LimbConstraintBase
{
    public override int GetSampleCount()
    {
        return this.GetParameterCount() * 10;
    }
    public override int MaxIterations()
    {
        return 60;
    }
    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SelectActive();
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetFlagFour(true);
        model.CostFunction.SetFlagFive(false);
        this.Source = new PoseTracker(model.Character3D, 0d, 0d, 0d);
    }
    protected override void InitializeLimbs()
    {
        base.InitializeLimbs();
        this.armRadius = 0.001f;
        this.legRadius = 0.001f;
        // 0.3 degrees is about 0.0052 radians.
        this.twistLimit = Microsoft.Xna.Framework.MathHelper.ToRadians(0.3f);
    }
}
