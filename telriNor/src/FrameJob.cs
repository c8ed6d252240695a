/*
 * Runs a differential-evolution calibration in short time slices on a Dispatcher, so the UI thread
 * stays responsive while the solver works. Start prepares the FrameItem, configures the solver and
 * runs the first slice directly. LoopCalibratingTask then reposts itself at idle priority until
 * the context reports it is maximizing, Cancel sets the stop flag, or the iteration cap is
 * reached. While the run is going, at most every 100 ms, the current result is cloned into the
 * character, skin and cameras and a lazy repaint is issued. At the end, SynchronizeModelIndication
 * records timing, applies the final result and raises CalibrationComplete. The two profile classes
 * set up the cost function, the tracked bones and the limbs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using telriNor.Optics;
using telriNor.XnaIntegration;
using System.Windows.Threading;
using System.Threading;

public sealed class FrameJob
{
    public FrameJob(CharacterModel playerContext, FrameItem characterCalibrationContext, Dispatcher taskDispatcher)
    {
        _playerContext = playerContext;
        _characterCalibrationContext = characterCalibrationContext;
        _taskDispatcher = taskDispatcher;
        _stopwatch = new Stopwatch();
        // 1 / 30f is float division, so each slice runs about 33 ms before it yields. Integer
        // division would give zero here.
        _progressIndicationInterval = TimeSpan.FromSeconds(1 / 30f);
        _lazyRepaintIndicationInterval = TimeSpan.FromSeconds(1 / 10f);
        // One delegate is cached so every BeginInvoke reposts the same Action instead of
        // allocating a new one.
        _taskProc = LoopCalibratingTask;
    }

    public bool IsStopped()
    {
        return _isComplete;
    }

    /// <summary>
    /// Synchronized locks on this instance, so concurrent subscribe and unsubscribe calls do not
    /// lose handlers.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddCompleted(EventHandler value)
    {
        CalibrationComplete += value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveCompleted(EventHandler value)
    {
        CalibrationComplete -= value;
    }

    public int EvaluationCount()
    {
        return _evaluationCount;
    }

    protected void SetEvaluationCount(int value)
    {
        _evaluationCount = value;
    }

    public TimeSpan ElapsedTime()
    {
        return _duration;
    }

    protected void SetElapsedTime(TimeSpan value)
    {
        _duration = value;
    }

    public double EvaluationRate()
    {
        return _evaluationsPerSecond;
    }

    protected void SetEvaluationRate(double value)
    {
        _evaluationsPerSecond = value;
    }

    public double MaxFrames()
    {
        return _characterCalibrationContext.BestValue;
    }

    public AnimationFrame LatestFrame()
    {
        return _lastResult;
    }

    /// <summary>
    /// The flag is only checked by the loop. If this is called between slices, the next slice still
    /// runs one Solve and then finishes through SynchronizeModelIndication, which raises
    /// CalibrationComplete.
    /// </summary>
    public void Cancel()
    {
        _isComplete = true;
        _playerContext.ProgressIndicator.SetEnabled(false);
        _playerContext.RepaintAndPresent();
    }

    public void Start()
    {
        // The loop cancels whenever the device is NotReset, so the device is reset here first;
        // otherwise the run would stop on its first iteration.
        if (_playerContext.GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.NotReset)
            _playerContext.GraphicsDevice.Reset(_playerContext.GraphicsDevice.PresentationParameters);

        _lastUpdateTime = DateTime.UtcNow;
        _lastStartTime = DateTime.UtcNow;

        _stopwatch.Start();

        // The solver takes the context at construction, so Prepare must run before it. The
        // population size comes from the prepared context's sample count.
        _characterCalibrationContext.Prepare(_playerContext);
        _solver = new DifferentialEvolutionSolver(_characterCalibrationContext, new DifferentialEvolutionOperator());
        _solver.range = 1.0;
        _solver.populationSize = _characterCalibrationContext.GetSampleCount();
        _solver.crossoverRate = 0.8;
        _solver.mutationFactor = 0.9;

        _iterationCount = 0;
        // The first slice runs synchronously on the caller's thread; later slices come back
        // through the dispatcher.
        LoopCalibratingTask();
    }

    void LoopCalibratingTask()
    {
        DateTime startTime = DateTime.UtcNow;
        TimeSpan loopDuration = TimeSpan.Zero;

        // A do-while always gets through the device checks once per slice, so each slice runs at
        // least one Solve unless the device is lost or not reset.
        do
        {
            // With a lost device the slice sleeps one second and ends early. The check below then
            // usually reposts, so the job keeps polling until the device returns.
            if (_playerContext.GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.Lost)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                break;
            }

            if (_playerContext.GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.NotReset)
            {
                Cancel();
                break;
            }

            _solver.Solve();
            
            HandleCalibrationDynamics();

            _iterationCount++;
            DateTime endTime = DateTime.UtcNow;
            loopDuration = endTime - startTime;
        }
        while (loopDuration < _progressIndicationInterval &&
            !_characterCalibrationContext.IsMaximizing() &&
            !_isComplete &&
            _iterationCount < _characterCalibrationContext.MaxIterations());

        // Any one of the three stop conditions finishes the run. For DefaultTrackingProfile the
        // cap is 50, so the job finalizes after the 50th Solve.
        if (_characterCalibrationContext.IsMaximizing() || _isComplete || _iterationCount >= _characterCalibrationContext.MaxIterations())
        {
            SynchronizeModelIndication();
            return;
        }

        // SystemIdle lets input and rendering run first, so the next slice only starts when the
        // dispatcher has nothing else to do.
        _taskDispatcher.BeginInvoke(DispatcherPriority.SystemIdle, _taskProc);
    }

    void HandleCalibrationDynamics()
    {
        // The counter is read before it is incremented. With a cap of 50, repaints can happen on
        // iterations 1 through 39, and the first iteration and the last ten are skipped.
        if (_iterationCount > 0 && _iterationCount < _characterCalibrationContext.MaxIterations() - 10)
        {
            RepaintIfDue();
        }
    }

    void RepaintIfDue()
    {
        TimeSpan rspan = DateTime.UtcNow - _lastUpdateTime;
        // This throttles repaints to at most one per 100 ms.
        if (rspan > _lazyRepaintIndicationInterval)
        {
            // Before the context has parameters, no result is cloned, but the scene is still
            // repainted.
            if (_characterCalibrationContext.GetParameters() != null)
            {
                _lastResult = _characterCalibrationContext.GetResultState().Clone();
                SynchronizeCameraParameters();
            }
            
            _playerContext.LazyRepaintAndPresent();

            _renderCount++;
            _lastUpdateTime = DateTime.UtcNow;
        }
    }

    void SynchronizeCameraParameters()
    {
        if (_lastResult.appearance != null)
        {
            _playerContext.Character3DVisualizer.Skin.SetAppearance(_lastResult.appearance);
        }

        if (_lastResult.pose != null)
        {
            _playerContext.Character3D.CurrentPose = _lastResult.pose;
        }

        if (_lastResult.cameras != null)
        {
            // This records whether the view follows the default camera before the cameras change.
            // If it does, the view and projection are copied again afterwards so they show the new
            // default camera values.
            bool isPlayerView = _playerContext.View == _playerContext.DefaultCamera.View;

            // Player cameras are paired with result cameras by index.
            for (int index = 0; index < _playerContext.Cameras.Count; index++)
            {
                _playerContext.Cameras[index].Position = _lastResult.cameras[index].Position;
                _playerContext.Cameras[index].Rotation = _lastResult.cameras[index].Rotation;
                _playerContext.Cameras[index].FieldOfView = _lastResult.cameras[index].FieldOfView;
            }

            if (isPlayerView)
            {
                _playerContext.View = _playerContext.DefaultCamera.View;
                _playerContext.Projection = _playerContext.DefaultCamera.Projection;
            }
        }
    }

    void SynchronizeModelIndication()
    {
        // The stopwatch runs across all slices, including idle gaps between them. For example,
        // 6000 evaluations over 12 s gives a rate of 500 per second.
        _stopwatch.Stop();

        SetElapsedTime(_stopwatch.Elapsed);
        SetEvaluationCount(_solver.GetEvaluationCount());
        TimeSpan caliTime = ElapsedTime();
        SetEvaluationRate(EvaluationCount() / caliTime.TotalSeconds);

        // The final state is cloned and handed back to the context through OnPoseApplied and
        // OnAppearanceApplied before the scene is synced, so the context sees the values the view
        // will show.
        _lastResult = _characterCalibrationContext.GetResultState().Clone();
        if (_lastResult.pose != null)
        {
            _characterCalibrationContext.OnPoseApplied(_lastResult.pose);
        }
        
        if (_lastResult.appearance != null)
        {
            _characterCalibrationContext.OnAppearanceApplied(_lastResult.appearance);
        }

        SynchronizeCameraParameters();
        _playerContext.RepaintAndPresent();

        // The null check covers the case of no subscribers. The event passes null as its
        // EventArgs.
        if (CalibrationComplete != null)
            CalibrationComplete(this, null);
    }

    private CharacterModel _playerContext;
    private FrameItem _characterCalibrationContext;
    private Dispatcher _taskDispatcher;
    private DifferentialEvolutionSolver _solver;
    private bool _isComplete;
    private event EventHandler CalibrationComplete;

    private int _iterationCount;
    private int _evaluationCount;
    private Stopwatch _stopwatch;
    private TimeSpan _duration;
    private double _evaluationsPerSecond;
    private int _renderCount;

    private AnimationFrame _lastResult;

    private TimeSpan _progressIndicationInterval;
    private TimeSpan _lazyRepaintIndicationInterval;
    private Action _taskProc;
    private DateTime _lastStartTime;
    private DateTime _lastUpdateTime;
}

/// <summary>
/// Caps the solver at 50 iterations. It tracks the root and both thighs and adds both arms as
/// limbs.
/// </summary>
public sealed class DefaultTrackingProfile : LimbConstraintBase
{
    public override int MaxIterations()
    {
        return 50;
    }

    protected override void Initialize(CharacterModel playerContext)
    {
        playerContext.CostFunction.SelectActive();
        playerContext.CostFunction.SetFlagOne(true);
        playerContext.CostFunction.SetFlagFour(false);
        playerContext.CostFunction.SetFlagFive(false);

        // Bones must be added to the tracker before InitializeLimbs runs, because the limbs come
        // from the tracker's character.
        Source = new PoseTracker(playerContext.Character3D, 1e-3, 1e-3, 1e-3);
        Source.AddBone(playerContext.Character3D.Root, 0, 0.1f, 0);
        Source.AddBone(playerContext.Character3D.LThigh, 0, 1, 0);
        Source.AddBone(playerContext.Character3D.RThigh, 0, 1, 0);
        limbs.Add(Source.GetCharacter().LeftArm);
        limbs.Add(Source.GetCharacter().RightArm);
        InitializeLimbs();

        armRadius = 0.01f;
        // Sets the twist limit to 2 degrees, which is about 0.0349 radians.
        twistLimit = MathHelper.ToRadians(2);
    }
}

/// <summary>
/// Builds on the base setup, adds the left foot bone only when foot tracking is on, and always adds
/// the left leg as a limb.
/// </summary>
internal class FootTrackingProfile : SolverConfigBase
{
    protected override void Initialize(CharacterModel playerContext)
    {
        base.Initialize(playerContext);
        
        if (playerContext.FootTrackingEnabled == true)
            Source.AddBone(playerContext.Character3D.LFoot, 0.1f, 0, 0);
        
        limbs.Add(Source.GetCharacter().LeftLeg);
        InitializeLimbs();
    }
}
