/*
 * Three project categories: general, calibration or action.
 */
using System;

namespace telriNor.MotionCapture
{
  public enum ProjectSubKind
  {
    General,
    Calibration,
    Action
  }
  
}
