/*
 * Wraps the Windows multimedia timer so callers get Tick events at a set period, either repeating
 * or firing once. Start registers one of two native callbacks with timeSetEvent, and Stop cancels
 * it with timeKillEvent. The callbacks raise Tick directly on the timer's thread, or post it
 * through an ISynchronizeInvoke when one is set. Changing mode, period or resolution while running
 * restarts the timer, which raises Stopped and then Started. Dispose stops the timer and makes
 * further property access throw, while the finalizer only cancels the native event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public sealed class MultimediaTimer : IComponent, IDisposable {
    private int id;
    /// <summary>
    /// These settings are volatile because they can be read on threads other than the one that sets
    /// them.
    /// </summary>
    private volatile TimerMode mode;
    private volatile int resolution;
    private volatile int period;
    /// <summary>
    /// The callback delegates are held in fields so they stay reachable for as long as native code
    /// may invoke them.
    /// </summary>
    private TimerCallback timeProc;
    private TimerCallback killProc;
    private EventArgsAction tickProc;
    /// <summary>
    /// Set only after timeSetEvent returns a non-zero id, and cleared in Stop.
    /// </summary>
    private bool running;
    private volatile bool disposed;
    private ISynchronizeInvoke synchronizingObject;
    private ISite serviceProvider;
    private static GridCell timeCaps;
    private EventHandler onStart;
    private EventHandler onStop;
    private EventHandler tick;
    private EventHandler onDisposed;

    [DllImport("winmm.dll")]
    private static extern int timeGetDevCaps(ref GridCell caps, int sizeofTimerCaps);

    [DllImport("winmm.dll")]
    private static extern int timeSetEvent(int delay, int resolution, TimerCallback proc, int user, int mode);

    [DllImport("winmm.dll")]
    private static extern int timeKillEvent(int timerId);

    /// <summary>
    /// Reads the device capabilities once per process. SetResolution treats PeriodMin as the lowest
    /// allowed resolution and PeriodMax as the highest.
    /// </summary>
    static MultimediaTimer() {
        MultimediaTimer.timeGetDevCaps(ref MultimediaTimer.timeCaps, Marshal.SizeOf((object)MultimediaTimer.timeCaps));
    }

    /// <summary>
    /// Synchronized locks on the instance, so handler lists are changed by one thread at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddTickHandler(EventHandler value) {
        this.tick += value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveTickHandler(EventHandler value) {
        this.tick -= value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddStartedHandler(EventHandler value) {
        this.onStart += value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveStartedHandler(EventHandler value) {
        this.onStart -= value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddStoppedHandler(EventHandler value) {
        this.onStop += value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveStoppedHandler(EventHandler value) {
        this.onStop -= value;
    }

    /// <summary>
    /// Cancels the native event without raising Stopped and without setting disposed.
    /// </summary>
    ~MultimediaTimer() {
        if( this.IsRunning() )
            MultimediaTimer.timeKillEvent(this.id);
    }

    public MultimediaTimer() {
        this.Construct();
    }

    private void Construct() {
        this.mode = TimerMode.Periodic;
        // Resolution defaults to the smallest value the device reports, and the period defaults to
        // 1.
        this.resolution = MultimediaTimer.GetCaps().PeriodMin;
        this.period = 1;
        this.running = false;
        // Periodic callback: posts OnTick through the synchronizing object without waiting for it,
        // or calls OnTick on the timer thread when no object is set.
        this.timeProc = delegate(int id, int msg, int user, int param1, int param2) {
            if( this.synchronizingObject != null ) {
                this.synchronizingObject.BeginInvoke(this.tickProc, new object[] { EventArgs.Empty });
            } else {
                this.OnTick(EventArgs.Empty);
            }
        };
        // One-shot callback: raises Tick the same way, then calls Stop so running is cleared and
        // Stopped is raised after the single firing.
        this.killProc = delegate(int id, int msg, int user, int param1, int param2) {
            if( this.synchronizingObject != null ) {
                this.synchronizingObject.BeginInvoke(this.tickProc, new object[] { EventArgs.Empty });
                this.Stop();
            } else {
                this.OnTick(EventArgs.Empty);
                this.Stop();
            }
        };
        this.tickProc = new EventArgsAction(this.OnTick);
    }

    /// <summary>
    /// Does nothing when the timer is already running. A zero id means registration failed, so
    /// running stays false and TimerException is thrown.
    /// </summary>
    public void Start() {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        if( this.IsRunning() )
            return;
        if( this.GetMode() == TimerMode.Periodic ) {
            this.id = MultimediaTimer.timeSetEvent(this.GetResolution(), this.GetPeriod(), this.timeProc, 0, (int)this.GetMode());
        } else {
            this.id = MultimediaTimer.timeSetEvent(this.GetResolution(), this.GetPeriod(), this.killProc, 0, (int)this.GetMode());
        }
        if( this.id != 0 ) {
            this.running = true;
            // Started is posted when the caller is on a different thread from the synchronizing
            // object; otherwise it is raised synchronously here.
            if( this.GetSynchronizingObject() != null && this.GetSynchronizingObject().InvokeRequired ) {
                this.GetSynchronizingObject().BeginInvoke(new EventArgsAction(this.OnStart), new object[] { EventArgs.Empty });
            } else {
                this.OnStart(EventArgs.Empty);
            }
        } else {
            throw new TimerException("Unable to start timer.");
        }
    }

    /// <summary>
    /// A stopped timer returns without raising Stopped. running is cleared right after the native
    /// event is killed, so a second Stop does nothing.
    /// </summary>
    public void Stop() {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        if( !this.running )
            return;
        MultimediaTimer.timeKillEvent(this.id);
        this.running = false;
        if( this.GetSynchronizingObject() != null && this.GetSynchronizingObject().InvokeRequired ) {
            this.GetSynchronizingObject().BeginInvoke(new EventArgsAction(this.OnStop), new object[] { EventArgs.Empty });
        } else {
            this.OnStop(EventArgs.Empty);
        }
    }

    private void OnDisposed(EventArgs e) {
        EventHandler handler = this.onDisposed;
        if( handler != null )
            handler(this, e);
    }

    private void OnStart(EventArgs e) {
        EventHandler handler = this.onStart;
        if( handler != null )
            handler(this, e);
    }

    private void OnStop(EventArgs e) {
        EventHandler handler = this.onStop;
        if( handler != null )
            handler(this, e);
    }

    private void OnTick(EventArgs e) {
        EventHandler handler = this.tick;
        if( handler != null )
            handler(this, e);
    }

    public ISynchronizeInvoke GetSynchronizingObject() {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        return this.synchronizingObject;
    }

    public void SetSynchronizingObject(ISynchronizeInvoke value) {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        this.synchronizingObject = value;
    }

    public int GetResolution() {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        return this.resolution;
    }

    public void SetResolution(int value) {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        // The valid range comes from the capabilities read in the static constructor and includes
        // both ends.
        if( value < MultimediaTimer.GetCaps().PeriodMin || value > MultimediaTimer.GetCaps().PeriodMax ) {
            throw new ArgumentOutOfRangeException("Resolution", value, "Timer resolution out of range.");
        }
        this.resolution = value;
        // A running timer is restarted so the new value takes effect, which raises Stopped and
        // then Started.
        if( this.IsRunning() ) {
            this.Stop();
            this.Start();
        }
    }

    public int GetPeriod() {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        return this.period;
    }

    public void SetPeriod(int value) {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        // Only negative values are rejected, so zero is accepted.
        if( value < 0 )
            throw new ArgumentOutOfRangeException("Interval", value, "Timer interval too small.");
        this.period = value;
        if( this.IsRunning() ) {
            this.Stop();
            this.Start();
        }
    }

    public TimerMode GetMode() {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        return this.mode;
    }

    public void SetMode(TimerMode value) {
        if( this.disposed )
            throw new ObjectDisposedException("Timer");
        this.mode = value;
        if( this.IsRunning() ) {
            this.Stop();
            this.Start();
        }
    }

    /// <summary>
    /// Does not check disposed, so it still works after Dispose and inside the finalizer.
    /// </summary>
    public bool IsRunning() {
        return this.running;
    }

    public static GridCell GetCaps() {
        return MultimediaTimer.timeCaps;
    }

    public event EventHandler Disposed {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this.onDisposed += value;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this.onDisposed -= value;
        }
    }

    public ISite Site {
        get {
            return this.serviceProvider;
        }
        set {
            this.serviceProvider = value;
        }
    }

    /// <summary>
    /// Stop must run before disposed is set, because Stop throws once disposed is true. A second
    /// call returns at once, so Disposed is raised only once.
    /// </summary>
    public void Dispose() {
        if( this.disposed )
            return;
        if( this.IsRunning() )
            this.Stop();
        this.disposed = true;
        this.OnDisposed(EventArgs.Empty);
    }

    private delegate void TimerCallback(int id, int msg, int user, int param1, int param2);

    private delegate void EventArgsAction(EventArgs e);
}
