/// <summary>
/// Holds a single static calibration switch, which is true by default.
/// </summary>
public sealed class CalibrationOptions
{
    public static bool CalibrationActive = true;
}
