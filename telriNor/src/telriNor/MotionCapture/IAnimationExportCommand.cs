/*
 * Export command contract: one method taking a clip or null plus a string-returning selection
 * callback.
 */
using System;

using telriNor.CharacterAnimation;

namespace telriNor.MotionCapture
{
  public interface IAnimationExportCommand
  {
    void Do(TimelineClip takeOrNull, Func<string> selectFileFunc);
  }
}
