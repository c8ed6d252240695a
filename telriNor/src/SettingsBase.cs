/// <summary>
/// Adds the source character's left arm to the limbs before initializing them.
/// </summary>
internal class SettingsBase : SolverConfigBase {
    protected override void Initialize(CharacterModel model) {
        base.Initialize(model);
        limbs.Add(Source.GetCharacter().LeftArm);
        InitializeLimbs();
    }
}
