/// <summary>
/// A DisplaySettingsView that reports the light settings, tracking tab, pose-mismatch and
/// actor-dependent parts as Collapsed and no actor available, passing the RGB flag to its base.
/// </summary>
internal sealed class CollapsedViewOptions : DisplaySettingsView {
    public CollapsedViewOptions(bool sensorSupportsRgb) : base(sensorSupportsRgb) {}

    public override System.Windows.Visibility LightSettingsVisibility => System.Windows.Visibility.Collapsed;
    public override System.Windows.Visibility TrackingTabVisibility => System.Windows.Visibility.Collapsed;
    public override System.Windows.Visibility ShowPoseMismatchVisibility => System.Windows.Visibility.Collapsed;
    public override System.Windows.Visibility ActorDependentVisibility => System.Windows.Visibility.Collapsed;
    public override bool IsActorAvailable => false;
}
