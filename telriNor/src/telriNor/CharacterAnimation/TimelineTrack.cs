/*
 * Holds an ordered, observable list of animation clips for one track. It also keeps a length and a
 * time step, and caches the whole number of frames derived from them. Each clip that enters the
 * list through insert or replace gets this track as its parent. Each callback slot the clip leaves
 * empty is filled with a forwarder on this track, and removal or replacement takes back only those
 * forwarders. The forwarders pass clip notifications, current-frame queries and snap requests on
 * to the track's own public callbacks, so an owner hears from every clip in one place.
 */
namespace telriNor.CharacterAnimation {
    [System.Serializable()]
    public class TimelineTrack : System.Collections.ObjectModel.ObservableCollection<TimelineClip> {
        protected System.TimeSpan duration;
        /// <summary>
        /// Cached result of ToFramesCount; only the constructor with a duration and the Duration
        /// and TimePerFrame setters refresh it, so it stays 0 after the parameterless constructor
        /// until one of those setters runs.
        /// </summary>
        protected int framesCount;
        protected string name;
        /// <summary>
        /// The six public callbacks are the targets that the private forwarders below call; they
        /// are not serialized, so an owner must set them again after loading.
        /// </summary>
        [System.NonSerialized()]
        public System.Action CallbackForEnteringToFixedFrame;
        [System.NonSerialized()]
        public System.Action CallbackForLeavingFromFixedFrame;
        [System.NonSerialized()]
        public System.EventHandler CallbackForLeftMoved;
        [System.NonSerialized()]
        public System.EventHandler CallbackForRightMoved;
        /// <summary>
        /// Answers clips asking for the current frame; when unset, GetCurrentFrame answers -1.
        /// </summary>
        [System.NonSerialized()]
        public System.Func<int> CallbackForCurrentFrame;
        /// <summary>
        /// Receives the clip, whether its front edge is moving and the proposed time, and returns
        /// the time to use; when unset, OnSnap returns the proposed time unchanged.
        /// </summary>
        [System.NonSerialized()]
        public System.Func<TimelineClip, bool, System.TimeSpan, System.TimeSpan> CallbackForSnap;
        protected System.TimeSpan timePerFrame = TimelineClip.DefaultTimePerFrame;

        /// <summary>
        /// Leaves duration at zero and timePerFrame at its field default, so FramesCount is 0.
        /// </summary>
        public TimelineTrack() {
        }

        public TimelineTrack(System.TimeSpan duration) {
            this.duration = duration;
            this.framesCount = this.ToFramesCount();
        }

        #region Properties
        public System.TimeSpan TimePerFrame {
            get {
                return timePerFrame;
            }
            // The setter raises change events for both TimePerFrame and FramesCount, even when the
            // value is unchanged, because the cached frame count depends on it.
            set {
                this.timePerFrame = value;
                this.framesCount = this.ToFramesCount();
                this.OnPropertyChanged(
                            new System.ComponentModel.PropertyChangedEventArgs(@"TimePerFrame"));
                this.OnPropertyChanged(
                            new System.ComponentModel.PropertyChangedEventArgs(@"FramesCount"));
            }
        }

        public System.TimeSpan Duration {
            get {
                return duration;
            }
            set {
                this.duration = value;
                this.framesCount = this.ToFramesCount();
                this.OnPropertyChanged(
                            new System.ComponentModel.PropertyChangedEventArgs(@"Duration"));
                this.OnPropertyChanged(
                            new System.ComponentModel.PropertyChangedEventArgs(@"FramesCount"));
            }
        }

        /// <summary>
        /// Read-only; it changes only as a side effect of Duration or TimePerFrame.
        /// </summary>
        public int FramesCount {
            get {
                return framesCount;
            }
        }

        public string Name {
            get {
                return name;
            }
            set {
                name = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(@"Name"));
            }
        }
        #endregion

        /// <summary>
        /// Scans clips in list order and returns the first one whose inclusive range
        /// BeginFrame..EndFrame contains frameIndex, or null if none does; with overlapping clips
        /// the earlier list entry wins.
        /// </summary>
        public TimelineClip GetAt(int frameIndex) {
            TimelineClip clip = null, found = null;
            foreach (TimelineClip curr in this) {
                clip = curr;
                // A clip that starts after the frame cannot hold it, so the scan moves on; a clip
                // that starts at or before it holds it only if it also ends at or after it.
                if (clip.BeginFrame > frameIndex) {
                    continue;
                }
                if (frameIndex <= clip.EndFrame) {
                    found = clip;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Same scan as the frame overload, but on BeginTime and EndTime, with both ends inclusive.
        /// </summary>
        public TimelineClip GetAt(System.TimeSpan moment) {
            TimelineClip clip = null, found = null;
            foreach (TimelineClip curr in this) {
                clip = curr;
                if (clip.BeginTime > moment) {
                    continue;
                }
                if (moment <= clip.EndTime) {
                    found = clip;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Integer tick division truncates: for example, one second is 10,000,000 ticks, and at
        /// 333,333 ticks per frame that gives 30 frames. A zero TimePerFrame makes the division
        /// throw.
        /// </summary>
        private int ToFramesCount() {
            return ((int)(this.duration.Ticks / this.timePerFrame.Ticks));
        }

        // Must override all Add, Insert, etc. to set/clear properties.

        protected override void InsertItem(int index, TimelineClip item) {
            // Add and Insert both reach this override. Wiring the clip before the base call means
            // CollectionChanged listeners already see its Parent and callbacks set.
            this.SetPropertiesForNewChildItem(item);
            base.InsertItem(index, item);
        }

        private void SetPropertiesForNewChildItem(TimelineClip item) {
            item.Parent = this;
            // Only empty slots are filled, so a callback the clip already carries is kept.
            if (null == item.CallbackForEnteringToFixedFrame) {
                item.CallbackForEnteringToFixedFrame = OnEnteringToFixedFrame;
            }
            if (null == item.CallbackForLeavingFromFixedFrame) {
                item.CallbackForLeavingFromFixedFrame = OnLeavingFromFixedFrame;
            }
            if (null == item.CallbackForCurrentFrame) {
                item.CallbackForCurrentFrame = GetCurrentFrame;
            }
            if (null == item.CallbackForLeftMoved) {
                item.CallbackForLeftMoved = OnLeftMoved;
            }
            if (null == item.CallbackForRightMoved) {
                item.CallbackForRightMoved = OnRightMoved;
            }
            if (null == item.CallbackForSnap) {
                item.CallbackForSnap = OnSnap;
            }
        }

        /// <summary>
        /// Clears Parent unconditionally. Each callback is cleared only if it equals this track's
        /// own forwarder (same method and same target instance), so callbacks supplied from
        /// elsewhere survive removal.
        /// </summary>
        private void ClearPropertiesForRemovedChildItem(TimelineClip item) {
            item.Parent = null;
            if (item.CallbackForEnteringToFixedFrame == OnEnteringToFixedFrame) {
                item.CallbackForEnteringToFixedFrame = null;
            }
            if (item.CallbackForLeavingFromFixedFrame == OnLeavingFromFixedFrame) {
                item.CallbackForLeavingFromFixedFrame = null;
            }
            if (item.CallbackForCurrentFrame == GetCurrentFrame) {
                item.CallbackForCurrentFrame = null;
            }
            if (item.CallbackForLeftMoved == OnLeftMoved) {
                item.CallbackForLeftMoved = null;
            }
            if (item.CallbackForRightMoved == OnRightMoved) {
                item.CallbackForRightMoved = null;
            }
            if (item.CallbackForSnap == OnSnap) {
                item.CallbackForSnap = null;
            }
        }

        protected override void RemoveItem(int index) {
            // The item is read and detached before the base removal, while index still refers to
            // it.
            ClearPropertiesForRemovedChildItem(base[index]);
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, TimelineClip item) {
            // Detach the outgoing clip before wiring the incoming one; if the same clip is set
            // back at its own index, it ends up wired again.
            ClearPropertiesForRemovedChildItem(base[index]);
            SetPropertiesForNewChildItem(item);
            base.SetItem(index, item);
        }

        /// <summary>
        /// Rewires every clip in order, because the callbacks are not serialized. Nothing in this
        /// class calls it, so the code that deserializes a track has to call it.
        /// </summary>
        public virtual void OnDeserialized() {
            for (int i = 0; i < this.Count; ++i) {
                SetPropertiesForNewChildItem(base[i]);
            }
        }

        private void OnEnteringToFixedFrame() {
            if (null != this.CallbackForEnteringToFixedFrame) {
                this.CallbackForEnteringToFixedFrame();
            }
        }

        private void OnLeavingFromFixedFrame() {
            if (null != this.CallbackForLeavingFromFixedFrame) {
                this.CallbackForLeavingFromFixedFrame();
            }
        }

        private void OnLeftMoved(object sender, System.EventArgs e) {
            if (null != this.CallbackForLeftMoved) {
                this.CallbackForLeftMoved(sender, e);
            }
        }

        private void OnRightMoved(object sender, System.EventArgs e) {
            if (null != this.CallbackForRightMoved) {
                this.CallbackForRightMoved(sender, e);
            }
        }

        /// <summary>
        /// Returns -1 to a clip when the owner has supplied no current-frame source.
        /// </summary>
        private int GetCurrentFrame() {
            if (null != this.CallbackForCurrentFrame) {
                return this.CallbackForCurrentFrame();
            }
            return -1;
        }

        private System.TimeSpan OnSnap(TimelineClip sender, bool isFrontEdge, System.TimeSpan t) {
            if (null != this.CallbackForSnap) {
                return this.CallbackForSnap(sender, isFrontEdge, t);
            }
            return t;
        }
    }
}
