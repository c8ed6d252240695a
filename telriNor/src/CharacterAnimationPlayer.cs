using telriNor.CharacterAnimation;
using telriNor.MotionCapture;
using telriNor.Video;
using Microsoft.Xna.Framework;
using System;
using System.Windows.Threading;

/// <summary>
/// Player of a character's animation.
/// </summary>
public sealed class CharacterAnimationPlayer : BasicMediaPlayer
{
    /// <summary> Character to play. </summary>
    protected Character3D character;
    /// <summary> Skeleton animation data. </summary>
    protected AnimationFrame[] poses;

    /// <summary> GUI application's dispatcher. </summary>
    private Dispatcher mainDispatcher;
    /// <summary> Frame counter for measuring average FPS. </summary>
    private int frameCounter = 0;
    /// <summary> The timer for tracking frame generation. Its ticks are passed on to the GUI thread. </summary>
    private MultimediaTimer timer;
    /// <summary> Start time for measuring average FPS. </summary>
    private DateTime begin = DateTime.Now;
    /// <summary> Segment of the animation to play. </summary>
    private TimelineClip range;

    /// <summary>
    /// Creates a new player of a character's animation.
    /// </summary>
    /// <param name="character">Character to play</param>
    public CharacterAnimationPlayer(Character3D character)
    {
        // Captured here, so the player must be created on the GUI thread that timer ticks are sent
        // to.
        mainDispatcher = Dispatcher.CurrentDispatcher;

        this.character = character;
        this.poses = new AnimationFrame[0];
        // 333333 ticks is 33.3333 ms, about 30 frames per second; the timer resolution below
        // truncates it to 33 ms.
        this.TimePerFrame = new TimeSpan(333333);
        this.FramesCount = poses.Length;

        timer = new MultimediaTimer();
        timer.SetResolution((int)TimePerFrame.TotalMilliseconds);
        timer.AddTickHandler(timer_Tick);
    }

    /// <summary> Timer is accurate. </summary>
    public override bool SupportsAccurateSeeking
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Returns the poses of this player.
    /// </summary>
    /// <returns>poses</returns>
    public AnimationFrame[] GetPoses()
    {
        return poses;
    }

    /// <summary>
    /// Goes to next frame.
    /// </summary>
    protected override void OnCurrentTimeInvalidated()
    {
        // frameCounter and begin give an average-FPS measure that is reset on each Play.
        frameCounter++;
        DateTime now = DateTime.Now;
        double secondsPerFrame = (now - begin).TotalSeconds / frameCounter;
        // With a range, playback loops: after EndFrame, inclusive, it jumps back to BeginFrame.
        if (range != null)
        {
            if (CurrentFrame >= range.EndFrame)
                CurrentFrame = range.BeginFrame;
            else
                CurrentFrame++;
        }
        else
        {
            // Without a range, playback stops on the last frame; with no frames it pauses on the
            // first tick.
            if (CurrentFrame >= FramesCount - 1)
                Pause();
            else CurrentFrame++;

        }
    }

    /// <summary>
    /// Handles a timer tick by advancing the frame on the GUI thread.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An object that contains no event data.</param>
    private void timer_Tick(object sender, EventArgs e)
    {
        // Invoke blocks the timer thread until the GUI thread has advanced the frame.
        mainDispatcher.Invoke(new Action(OnCurrentTimeInvalidated));
    }

    /// <summary>
    /// Returns the pose of the specified timestamp.
    /// If the specified time lies outside the frames,
    /// a bind pose is returned.
    /// </summary>
    /// <param name="timestamp">Timestamp</param>
    /// <returns>pose</returns>
    public Pose3D GetPoseAtTime(TimeSpan timestamp)
    {
        // Integer division truncates toward zero, so 100 ms at 33.3333 ms per frame gives frame 3,
        // and a timestamp less than one frame below zero still maps to frame 0. A zero
        // TimePerFrame throws.
        int frameIndex = (int)(timestamp.Ticks / TimePerFrame.Ticks);
        if (frameIndex >= 0 && frameIndex < FramesCount)
            return poses[frameIndex].pose;
        else return character.BindPose.Clone();
    }

    /// <summary>Updates all frame information including frame poses and the frame interval.</summary>
    /// <param name="poses">Frame poses.</param>
    /// <param name="frameInterval">Frame interval</param>
    public void SetPoses(AnimationFrame[] poses, TimeSpan frameInterval)
    {
        // The array is kept by reference, not copied. CurrentFrame and the timer resolution are
        // left as they are; the resolution is reapplied on Play.
        this.poses = poses;
        this.FramesCount = this.poses.Length;
        this.TimePerFrame = frameInterval;
    }

    public void UpdateTiming(TimeSpan duration, TimeSpan frameInterval)
    {
        int newLen = (int)(duration.Ticks / frameInterval.Ticks);

        if (this.FramesCount > newLen)
        {
            throw new NotImplementedException();
        }
        if (this.TimePerFrame != frameInterval)
        {
            throw new NotImplementedException();
        }

        this.FramesCount = newLen;
        this.TimePerFrame = frameInterval;
    }

    public override void Seek(int frameIndex)
    {
        // Indices are clamped to 0..FramesCount-1; with no frames only the index is reset, with no
        // pose change and no notification.
        if (FramesCount > 0)
        {
            if (frameIndex < 0)
            {
                CurrentFrameIndex = 0;
                character.CurrentPose = poses[CurrentFrameIndex].pose;
            }
            else if (frameIndex >= FramesCount)
            {
                CurrentFrameIndex = FramesCount - 1;
                character.CurrentPose = poses[CurrentFrameIndex].pose;
            }
            else
            {
                character.CurrentPose = poses[frameIndex].pose;
                CurrentFrameIndex = frameIndex;
            }

            OnPropertyChanged(StringLookup.LoadString(-1634229657));
            // Calls the base version, so seeking does not step a frame the way this class's
            // override does.
            base.OnCurrentTimeInvalidated();
        }
        else
        {
            CurrentFrameIndex = 0;
        }
    }
    /// <summary>
    /// Indicates if the player is playing.
    /// </summary>
    public override bool IsPlaying
    {
        get { return timer.IsRunning(); }
    }

    /// <summary>
    /// Starts playing.
    /// </summary>
    /// <param name="range">Segment of the animation to play</param>
    public override void Play(TimelineClip range)
    {
        frameCounter = 0;
        begin = DateTime.Now;
        this.range = range;
        // Reapplied because SetPoses may have changed TimePerFrame since construction.
        timer.SetResolution((int)TimePerFrame.TotalMilliseconds);
        timer.Start();
        OnPropertyChanged(StringLookup.LoadString(-1634229646));
    }

    /// <summary>
    /// Pauses playing.
    /// </summary>
    public override void Pause()
    {
        timer.Stop();
        OnPropertyChanged(StringLookup.LoadString(-1634229646));
    }
}
