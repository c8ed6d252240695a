/*
 * Describes one export: camera count, trial and depth flags, frame duration, and a frame range
 * given by a start frame and a length that can also be read or set as a time span.
 */
using System;

namespace telriNor
{
    public class ExportParameters
    {
        public int CamerasCount { get; private set; }
        public Boolean IsTrialFormat { get; private set; }
        public Boolean IsDepth { get; private set; }
        public TimeSpan TimePerFrame { get; private set; }

        public int BeginFrame { get; private set; }
        public Int32 LengthInFrames { get; set; }
        /// <summary>
        /// Exclusive, like TimelineClip.EndFrame.
        /// </summary>
        public int EndFrame { get { return BeginFrame + LengthInFrames; } }
        /// <summary>
        /// The setter truncates to whole frames. With 400,000 ticks (40 ms) per frame, both 1 s and
        /// 1.01 s give 25 frames. A zero TimePerFrame makes the setter throw DivideByZeroException.
        /// </summary>
        public TimeSpan Length { get { return new TimeSpan(TimePerFrame.Ticks * LengthInFrames); } set { LengthInFrames = (int)(value.Ticks / TimePerFrame.Ticks); } }
    }
}
