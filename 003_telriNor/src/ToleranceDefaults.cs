internal sealed class ToleranceDefaults : SettingsBase
{
	protected override void ApplyDefaults(CharacterModel a)
	{
		base.ApplyDefaults(a);
		// Both tolerances default to 0.0001, applied after the base defaults so they take
		// precedence.
		hnc = 0.0001f;
		hnd = 0.0001f;
	}
}
