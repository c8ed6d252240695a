/*
 * Base class for players of frame-indexed clips. It stores the current frame index and the frame
 * count. Max index, duration and position are derived from a fixed time per frame. Changes to the
 * frame and the frame count are reported through PropertyChanged. Subclasses provide playback,
 * pausing and seeking.
 */
using System;
using System.Linq;
using telriNor.CharacterAnimation;
using System.ComponentModel;

namespace telriNor.Video
{
    public abstract class BasicMediaPlayer : INotifyPropertyChanged, IVideoPlayer
    {
        #region Public naive properties
        public event EventHandler CurrentTimeInvalidated;
        /// <summary>
        /// The CurrentFrame setter only calls Seek, so a subclass's Seek must update this field for
        /// the new frame to be read back.
        /// </summary>
        protected int CurrentFrameIndex;
        private int framesCount;
        /// <summary>
        /// Specifies the current frame position in the animation clip. Note that some media formats may not support seeking to the exact frame.
        /// </summary>
        public virtual int CurrentFrame { get { return CurrentFrameIndex; } set { Seek(value); OnPropertyChanged("CurrentFrame"); } }
        /// <summary>
        /// Specifies the number of frames in the animation clip.
        /// </summary>
        public virtual int FramesCount { get { return framesCount; } protected set { framesCount = value; OnPropertyChanged("FramesCount"); OnPropertyChanged("Duration"); } }
        /// <summary>
        /// Clamps to 0, so an empty clip still has a valid last index.
        /// </summary>
        public virtual int MaxFrameIndex { get { return Math.Max(0, FramesCount - 1); } }
        private TimeSpan timePerFrame;

        /// <summary>
        /// Setting this does not raise PropertyChanged, unlike FramesCount.
        /// </summary>
        public virtual TimeSpan TimePerFrame { get { return timePerFrame; } protected set { timePerFrame = value; } }
        /// <summary>
        /// Measured up to the start of the last frame: 100 frames at 40 ms give 99 x 40 ms = 3.96
        /// s.
        /// </summary>
        public virtual TimeSpan Duration { get { return new TimeSpan(TimePerFrame.Ticks * MaxFrameIndex); } }
        /// <summary>
        /// Frame 25 at 40 ms per frame gives a position of 1 s.
        /// </summary>
        public virtual TimeSpan Position { get { return new TimeSpan(TimePerFrame.Ticks * CurrentFrame); } }
        #endregion

        #region Notifications
        protected virtual void OnCurrentTimeInvalidated()
        {
            if (CurrentTimeInvalidated != null)
                CurrentTimeInvalidated(this, null);
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region MediaPlayer API
        public abstract void Play(TimelineClip timeline);
        public abstract void Pause();
        public abstract void Seek(int frame);
        public abstract bool SupportsAccurateSeeking { get; }
        public abstract bool IsPlaying { get; }
        #endregion
    }
}
