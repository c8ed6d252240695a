/// <summary>
/// The messages the edition handlers show or ask about. Their texts live in the string table under
/// ids that are not part of the source, so each message is a key made of its own name here (with
/// the camera count where the message gives one), never the hidden text.
/// </summary>
internal static class ExportMessages
{
    private static string Key(string name) { return "ExportMessages." + name; }

    public static string CameraLimit(int cameras) { return Key(nameof(CameraLimit)) + " " + cameras; }

    public static string OpenCameraCount(int cameras) { return Key(nameof(OpenCameraCount)) + " " + cameras; }

    public static string SaveCameraCount(int cameras) { return Key(nameof(SaveCameraCount)) + " " + cameras; }

    public static string UpgradeHint() { return Key(nameof(UpgradeHint)); }

    public static string ContinuePrompt() { return Key(nameof(ContinuePrompt)); }

    public static string GetDepthSensor() { return Key(nameof(GetDepthSensor)); }

    public static string TrialFormatSave() { return Key(nameof(TrialFormatSave)); }

    public static string TrialExport() { return Key(nameof(TrialExport)); }

    public static string ExportRestricted() { return Key(nameof(ExportRestricted)); }

    /// <summary>The add-on notice.</summary>
    public static string cyz() { return Key(nameof(cyz)); }

    /// <summary>The trial edition notice.</summary>
    public static string cza() { return Key(nameof(cza)); }

    /// <summary>The notice that the function is not available.</summary>
    public static string cze() { return Key(nameof(cze)); }
}
