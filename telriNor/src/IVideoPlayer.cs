/*
 * Frame-based video playback contract: frame counts and timing, play of a clip or null, pause,
 * seek by frame index, and an event raised when the current time is invalidated.
 */
using System;

using telriNor.CharacterAnimation;

public interface IVideoPlayer
{
  int FramesCount { get; }
  int MaxFrameIndex { get; }
  int CurrentFrame { get; }
  TimeSpan TimePerFrame { get; }
  TimeSpan Duration { get; }
  TimeSpan Position { get; }

  bool SupportsAccurateSeeking { get; }

  bool IsPlaying { get; }

  void Play(TimelineClip clipToPlayOrNull);
  void Pause();
  void Seek(int frame);

  event EventHandler CurrentTimeInvalidated;
}
