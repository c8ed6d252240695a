/// <summary>
/// The right-arm step, beside FootTrackingProfile (left leg), FootTrackingStep (right leg) and
/// SettingsBase (left arm).
/// </summary>
internal class CostWeightBase : SolverConfigBase
{
    protected override void Initialize(CharacterModel model)
    {
        base.Initialize(model);
        limbs.Add(Source.GetCharacter().RightArm);
        InitializeLimbs();
    }
}
