/*
 * Configures a pose fit for a character model. It sets cost-function flags, builds a PoseTracker
 * on the root and both thighs, and adds both arms as limbs. It then sets the arm radius to 0.005
 * and the twist limit to one degree, about 0.01745 radians. MaxIterations returns 100.
 */
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Optimization;

public sealed class PoseFitSetup : LimbConstraintBase
{
    public override int MaxIterations()
    {
        return 100;
    }

    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SelectActive();
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetFlagFour(true);
        model.CostFunction.SetFlagFive(false);
        Source = new PoseTracker(model.Character3D, 0.001, 0.001, 0.001);
        Source.AddBone(model.Character3D.Root, 0, +0.1f, 0);
        Source.AddBone(model.Character3D.LThigh, 0, +5, 0);
        Source.AddBone(model.Character3D.RThigh, 0, +5, 0);
        limbs.Add(Source.GetCharacter().LeftArm);
        limbs.Add(Source.GetCharacter().RightArm);

        this.InitializeLimbs();

        this.armRadius = 0.005f;

        this.twistLimit = MathHelper.ToRadians(1);
    }
}
