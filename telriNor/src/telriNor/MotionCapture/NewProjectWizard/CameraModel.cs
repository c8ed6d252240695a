/*
 * Camera choices; Other is pinned to 9, so PsEyeWide is 0 and 1 through 8 stay unassigned.
 */
namespace telriNor.MotionCapture.NewProjectWizard
{
  public enum CameraModel
  {
    PsEyeWide,
    Other = 9
  }
}
