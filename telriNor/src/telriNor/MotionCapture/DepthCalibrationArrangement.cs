/*
 * Whether depth calibration is arranged from one side or from opposite sides.
 */
namespace telriNor.MotionCapture
{
  public enum DepthCalibrationArrangement
  {
    FromOneSide,
    FromOppositeSides
  }
}
