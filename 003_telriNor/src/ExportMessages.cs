/// <summary>
/// The messages the edition handlers show or ask about. Their texts live in the string table under
/// ids that are not part of the source, so each message has a key of its own here.
/// </summary>
internal static class ExportMessages
{
    public static string CameraLimit(int cameras) { return string.Format(StringLookup.LoadString(1), cameras); }

    public static string OpenCameraCount(int cameras) { return string.Format(StringLookup.LoadString(2), cameras); }

    public static string SaveCameraCount(int cameras) { return string.Format(StringLookup.LoadString(3), cameras); }

    public static string UpgradeHint() { return StringLookup.LoadString(4); }

    public static string ContinuePrompt() { return StringLookup.LoadString(5); }

    public static string GetDepthSensor() { return StringLookup.LoadString(6); }

    public static string TrialFormatSave() { return StringLookup.LoadString(7); }

    public static string TrialExport() { return StringLookup.LoadString(8); }

    public static string ExportRestricted() { return StringLookup.LoadString(9); }

    /// <summary>The add-on notice.</summary>
    public static string cyz() { return StringLookup.LoadString(10); }

    /// <summary>The trial edition notice.</summary>
    public static string cza() { return StringLookup.LoadString(11); }

    /// <summary>The notice that the function is not available.</summary>
    public static string cze() { return StringLookup.LoadString(12); }
}
