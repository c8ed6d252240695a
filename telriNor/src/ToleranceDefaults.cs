/// <summary>
/// Applies the base settings, then sets the arm and leg radii to 0.0001.
/// </summary>
internal sealed class ToleranceDefaults : SettingsBase
{
	protected override void Initialize(CharacterModel model)
	{
		base.Initialize(model);
		armRadius = 0.0001f;
		legRadius = 0.0001f;
	}
}
