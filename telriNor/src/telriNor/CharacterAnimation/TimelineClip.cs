/*
 * Models one clip on a timeline track as a begin time and a duration. Frame numbers come from
 * integer division of ticks by the owning track's time per frame, or by DefaultTimePerFrame when
 * there is no parent. Every path that changes the clip refreshes the cached frame fields and
 * raises PropertyChanged for the dependent properties so bound views update. The editing hooks are
 * delegate fields set by an owner, and the methods that call them do nothing when they are unset.
 * The event and the delegates are not serialized, so a deserialized clip has none attached.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace telriNor.CharacterAnimation
{
    [Serializable]
    public partial class TimelineClip : INotifyPropertyChanged
    {
        protected TimeSpan beginTime;
        protected TimeSpan duration;
        /// <summary>
        /// Cached copies of BeginFrame and FramesCount, refreshed after each change to time,
        /// duration or parent.
        /// </summary>
        protected int beginFrame;
        protected int framesCount;
        protected string description;
        [NonSerialized]
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Gives the frame rate and the upper limit used by SetBeginFrame and SetEndFrame; when
        /// null, the default rate applies and there is no upper clamp.
        /// </summary>
        TimelineTrack parent;

        [NonSerialized]
        public Action CallbackForEnteringToFixedFrame;
        [NonSerialized]
        public Action CallbackForLeavingFromFixedFrame;
        [NonSerialized]
        public EventHandler CallbackForEditingFinished;
        [NonSerialized]
        public EventHandler CallbackForRightMoved;
        [NonSerialized]
        public EventHandler CallbackForLeftMoved;
        [NonSerialized]
        public Func<int> CallbackForCurrentFrame;
        [NonSerialized]
        public Func<TimelineClip, bool, TimeSpan, TimeSpan> CallbackForSnap;

        public TimelineClip()
        {
        }

        public TimelineClip(string description)
        {
            this.description = description;
        }

        /// <summary>
        /// default time per frame (30 frames per second)
        /// </summary>
        public static TimeSpan DefaultTimePerFrame = TimeSpan.FromTicks(333333L); 


        

        public TimeSpan BeginTime
        {
            get { return beginTime; }
            // Only the begin moves and the duration stays the same, so EndTime shifts too and is
            // notified.
            set { 
                beginTime = value;
                beginFrame = BeginFrame;
                OnPropertyChanged("BeginTime");
                OnPropertyChanged("BeginFrame");
                OnPropertyChanged("EndTime");
                OnPropertyChanged("ToolTipText");
                OnPropertyChanged("TooltipText");
            }
        }

        public TimeSpan Duration
        {
            get { return duration; }
            set { 
                duration = value; 
                framesCount = FramesCount;
                OnPropertyChanged("BeginTime");
                OnPropertyChanged("Duration");
                OnPropertyChanged("EndTime");
                OnPropertyChanged("FramesCount");
                OnPropertyChanged("TooltipText");
            }
        }

        public TimeSpan EndTime
        {
            get { return beginTime + duration; }
        }

        public TimeSpan TimePerFrame
        {
            get { return (Parent != null) ? 
                Parent.TimePerFrame : 
                DefaultTimePerFrame; }
        }

        public int BeginFrame
        {
            // Truncates toward zero: at the default rate, 1 s is 10,000,000 ticks / 333333 = frame
            // 30, and 40 ms gives frame 1.
            get { return (int)(beginTime.Ticks / TimePerFrame.Ticks); }
        }

        public int EndFrame
        {
            get { return (int)((beginTime + duration).Ticks / TimePerFrame.Ticks); }
        }

        public int FramesCount
        {
            // The two ends are truncated separately, so a 30 ms clip counts 0 frames when it
            // starts at 0 ms but 1 frame when it starts at 10 ms.
            get { return EndFrame - BeginFrame; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; 
                OnPropertyChanged("Description");
                OnPropertyChanged("BeginTime");
            }
        }

        public string TooltipText
        {
            get
            {
                return description +
                    "\r\nFrames: " + BeginFrame + "-" + EndFrame +
                    "\r\nTime: " + BeginTime + "-" + EndTime;
            }
        }

        #region INotifyPropertyChanged Members
        /// <summary>
        /// The synchronized accessors lock on the clip while a handler is added or removed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _propertyChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _propertyChanged -= value;
            }
        }
        #endregion


        public TimelineTrack Parent
        {
            get { return parent; }
            set { 
                // Frame numbers depend on the parent's time per frame, so changing the parent can
                // change every frame-based property even though the times stay the same.
                parent = value; 
                beginFrame = BeginFrame;
                framesCount = FramesCount;
                OnPropertyChanged("BeginTime");
                OnPropertyChanged("Parent");
                OnPropertyChanged("Duration");
                OnPropertyChanged("EndTime");
                OnPropertyChanged("ToolTipText");
                OnPropertyChanged("TooltipText");
                OnPropertyChanged("FramesCount");
            }
        }

        public TimeSpan ParentDuration
        {
            get
            {
                return (Parent != null) ? 
                    Parent.Duration : 
                    TimeSpan.FromSeconds(1.0); 
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (_propertyChanged != null)
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void StartEditing()
        {
            if (CallbackForEnteringToFixedFrame != null)
                CallbackForEnteringToFixedFrame();
        }

        public void FinishEditing()
        {
            // Leaving the fixed frame is signalled before editing-finished, and the
            // editing-finished handler receives null event args.
            if (CallbackForLeavingFromFixedFrame != null)
                CallbackForLeavingFromFixedFrame();

            if (CallbackForEditingFinished != null)
                CallbackForEditingFinished(this, null);
        }

        public TimelineClip Clone()
        {
            // Values go through the setters so the clone's cached frames get computed, and Parent
            // is assigned last so they end up using the parent's rate. Callbacks and event
            // subscribers are not copied.
            TimelineClip clone = new TimelineClip();
            clone.BeginTime = BeginTime;
            clone.Duration = Duration;
            clone.Description = Description;
            clone.Parent = Parent;
            return clone;
        }

        /// <summary>
        /// Called as the right edge moves. The callback fires only on a real change, after the
        /// Duration setter has already notified.
        /// </summary>
        internal void NotifyAboutRightMoved(TimeSpan newDuration)
        {
            if (Duration != newDuration)
            {
                Duration = newDuration;
                if (CallbackForRightMoved != null) 
                    CallbackForRightMoved(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Begin is applied before duration. Only a change to begin fires CallbackForLeftMoved; a
        /// change to duration alone notifies only through the setter.
        /// </summary>
        internal void NotifyAboutLeftMoved(TimeSpan begin, TimeSpan duration)
        {
            if (BeginTime != begin)
            {
                BeginTime = begin;
                if (CallbackForLeftMoved != null)
                    CallbackForLeftMoved(this, EventArgs.Empty);
            }
            if (Duration != duration)
            {
                Duration = duration;
            }
        }

        public TimeSpan OnSnap(TimelineClip sender, bool isFrontEdge, TimeSpan t)
        {
            if (CallbackForSnap != null)
                return CallbackForSnap(sender, isFrontEdge, t);
            return t;
        }

        public void SetBeginFrame(int frame)
        {
            // The frame is converted to time and clamped to zero and, when there is a parent, to
            // the parent's duration.
            TimeSpan newBegin = TimeSpan.FromTicks(TimePerFrame.Ticks * frame);
            if (newBegin < TimeSpan.Zero)
                newBegin = TimeSpan.Zero;
            else if (parent != null && parent.Duration < newBegin)
                newBegin = parent.Duration;

            TimeSpan newDuration = duration;
            // EndTime still reads the old fields here. If the new begin falls before the old end,
            // the end stays fixed, so at 30 fps a clip spanning frames 10 to 40 becomes frames 20
            // to 40 after SetBeginFrame(20). Otherwise the length is kept and only trimmed to fit
            // inside the parent.
            if (newBegin < EndTime)
                newDuration = EndTime - newBegin;
            else if (parent != null && parent.Duration < (newBegin + newDuration))
                newDuration = parent.Duration - newBegin;

            // Fields are written directly, not through the setters, so each notification is raised
            // once after both values agree.
            beginTime = newBegin;
            duration = newDuration;
            beginFrame = BeginFrame;
            framesCount = FramesCount;
            OnPropertyChanged("BeginTime");
            OnPropertyChanged("BeginFrame");
            OnPropertyChanged("EndTime");
            OnPropertyChanged("ToolTipText");
            OnPropertyChanged("TooltipText");
            OnPropertyChanged("Duration");
            OnPropertyChanged("FramesCount");
        }

        public void SetEndFrame(int frame)
        {
            TimeSpan newEnd = TimeSpan.FromTicks(TimePerFrame.Ticks * frame);
            if (newEnd < TimeSpan.Zero)
                newEnd = TimeSpan.Zero;
            else if (parent != null && parent.Duration < newEnd)
                newEnd = parent.Duration;

            TimeSpan newDuration = duration;
            // An end after the begin keeps the begin fixed. Otherwise the clip keeps its length,
            // capped at newEnd, and slides left to end at newEnd: a begin of 2 s with a 1 s
            // duration and an end near 1.5 s becomes roughly 0.5 s to 1.5 s.
            if (newEnd > beginTime)
                newDuration = newEnd - beginTime;
            else if (newDuration > newEnd)
                newDuration = newEnd;

            beginTime = newEnd - newDuration;
            duration = newDuration;
            beginFrame = BeginFrame;
            framesCount = FramesCount;
            OnPropertyChanged("BeginTime");
            OnPropertyChanged("BeginFrame");
            OnPropertyChanged("EndTime");
            OnPropertyChanged("ToolTipText");
            OnPropertyChanged("TooltipText");
            OnPropertyChanged("Duration");
            OnPropertyChanged("FramesCount");
        }
    }
}
