/*
 * Visibility settings for a calibration view. Only the calibration point-cloud export is visible;
 * light settings, the tracking tab, pose-mismatch display and actor-dependent controls are
 * collapsed.
 */
using System.Windows;

internal sealed class CalibrationViewDefaults : DefaultProjectDescriptor
{
    public override Visibility LightSettingsVisibility
    {
        get { return Visibility.Collapsed; }
    }

    public override Visibility TrackingTabVisibility
    {
        get { return Visibility.Collapsed; }
    }

    public override Visibility ShowPoseMismatchVisibility
    {
        get
        {
            return Visibility.Collapsed;
        }
    }

    public override Visibility ExportCalibrationPointCloudVisibility
    {
        get
        {
            return Visibility.Visible;
        }
    }

    public override Visibility ActorDependentVisibility
    {
        get
        {
            return Visibility.Collapsed;
        }
    }

    /// <summary>
    /// No actor is available, which matches the collapsed actor-dependent controls.
    /// </summary>
    public override bool IsActorAvailable
    {
        get
        {
            return false;
        }
    }
}
