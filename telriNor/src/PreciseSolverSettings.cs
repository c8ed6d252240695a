/// <summary>
/// Keeps the setup from FootTrackingStep but, after base initialization, shrinks both arm and leg
/// radii to 0.0001.
/// </summary>
sealed class PreciseSolverSettings : FootTrackingStep
{
    protected override void Initialize(CharacterModel model)
    {
        base.Initialize(model);

        armRadius = 0.0001f;
        legRadius = 0.0001f;
    }
}
