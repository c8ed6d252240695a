/*
 * Runs a two-stage camera calibration on the WPF dispatcher and exposes the camera's intrinsics
 * for data binding. Step 1 drives a differential-evolution solver over a CalibrationObjective:
 * each dispatcher pass calls Solve once, refreshes the scene and bound values, and re-queues
 * itself at SystemIdle until the objective reports IsMaximizing. It then projects the calibration
 * pattern and finds its corners. Step 2 starts only after that and with at least two images,
 * building a CalibrationOptimizer with a second solver and looping the same way. The
 * CalibrationRefiner enable flags are set on the type itself, not on this instance.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;
using Microsoft.Xna.Framework;

public sealed class CalibrationViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Captured from the constructing thread; every later step is queued on it, so stepping runs on
    /// the thread that built this model.
    /// </summary>
    private System.Windows.Threading.Dispatcher Dispatcher;
    private CalibrationObjective frameProvider;
    private CalibrationOptimizer frame;
    private CalibrationScene scene;
    private DifferentialEvolutionSolver solver;
    private DifferentialEvolutionSolver frameSolver;
    private DateTime startTime;
    private TimeSpan elapsed;
    private TimeSpan remaining;


    public CalibrationViewModel(CalibrationScene model)
    {
        Dispatcher = Dispatcher.CurrentDispatcher;
        scene = model;
        CalibrationRefiner.EnablePrincipalPoint = true;
        CalibrationRefiner.EnableSkew = true;
        CalibrationRefiner.EnableRadialDistortion = true;
        CalibrationRefiner.EnableK2 = true;
        frameProvider = new CalibrationObjective(model);
        solver = new DifferentialEvolutionSolver(frameProvider, new DifferentialEvolutionOperator());
        solver.range = 1d;
        // The population size follows the objective's sample count.
        solver.populationSize = frameProvider.GetSampleCount();
        solver.crossoverRate = 0.8;
        solver.mutationFactor = 0.9;
    }

    public TimeSpan ElapsedTime { get { return elapsed; } }
    public TimeSpan RemainingTime { get { return remaining; } }

    public float FieldOfView
    {
        get { return scene.DefaultCamera.FieldOfView; }
    }

    public string PrincipalPoint
    {
        get { return scene.DefaultCamera.PrincipalPointInPixels.ToString(); }
    }

    public float Skew
    {
        get { return scene.DefaultCamera.Skew; }
    }

    public float PixelAspectRatio
    {
        get { return scene.DefaultCamera.PixelAspectRatio; }
    }

    public float K1
    {
        get { return scene.DefaultCamera.K1; }
    }

    public float K2
    {
        get { return scene.DefaultCamera.K2; }
    }

    public float ImageAngle
    {
        get
        {
            // Rotates the default camera direction by the current image's rotation and returns the
            // angle between the two in degrees.
            Vector3 view = scene.DefaultCamera.Direction;
            Vector3 tview = Vector3.Transform(view, scene.Rotations[scene.CurrentIndex]);
            return VectorMath.AngleBetweenDegrees3D(tview, view);
        }
    }

    public string PatternCorners
    {
        get
        {
            return "UL = " + UL.ToString() + "UR = " + UR.ToString() + "BL = " + BL.ToString()
                + "BR = " + BR.ToString();
        }
    }

    /// <summary>
    /// Each corner starts at the opposite image corner and is replaced by any detected point closer
    /// to its target; for a 640x480 image, UL starts at (640,480) and a point at (10,12) replaces
    /// it. With no detected points, all four stay at the opposite corners.
    /// </summary>
    private void Calc2DPatternCorners()
    {
        int fi = scene.CurrentIndex;
        Vector2 A = Vector2.Zero;
        Vector2 B = new Vector2((float)scene.DefaultCamera.ResolutionWidth, 0);
        Vector2 C = new Vector2(0, (float)scene.DefaultCamera.ResolutionHeight);
        Vector2 D = new Vector2((float)scene.DefaultCamera.ResolutionWidth, (float)scene.DefaultCamera.ResolutionHeight);

        UL = D;
        UR = C;
        BL = B;
        BR = A;

        for (int i = 0; i < scene.DetectedPoints[fi].Length; i++)
        {
            Vector2 v = scene.DetectedPoints[fi][i];
            if (Vector2.Distance(A, v) < Vector2.Distance(A, UL)) UL = v;
            if (Vector2.Distance(B, v) < Vector2.Distance(B, UR)) UR = v;
            if (Vector2.Distance(C, v) < Vector2.Distance(C, BL)) BL = v;
            if (Vector2.Distance(D, v) < Vector2.Distance(D, BR)) BR = v;
        }

        OnPropertyChanged("PatternCorners");
    }

    public bool Completed
    {
        get
        {
            return frameProvider.IsMaximizing();
        }
    }

    public bool EnableDebugRepaint
    {
        get { return scene.IsPreviewing(); }
        set { scene.SetPreviewing(value); }
    }
    /// <summary>
    /// Zero until Calc2DPatternCorners first runs at the end of Step 1.
    /// </summary>
    private Vector2 UL, BR, BL, UR;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        // Copied to a local so a handler removed between the check and the call cannot cause a
        // null invocation.
        System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
        if (handler != null)
        {
            handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
    #region Step 1
    public void StartCalibration()
    {
        startTime = DateTime.Now;
        Step1();
    }

    /// <summary>
    /// Each call runs one Solve, returns rendering to the back buffer, applies the latest pose and
    /// publishes progress.
    /// </summary>
    private void Step1()
    {
        solver.Solve();
        scene.GraphicsDevice.SetRenderTarget(0, null);
        frameProvider.ApplyLatestPose();
        Step1Progress(solver.GetGenerationCount(), frameProvider.MaxEvaluations);
        Step1ProgressDraw();
        // On completion the pose is applied again, the pattern projected and its corners found,
        // and the loop stops without re-queueing.
        if (frameProvider.IsMaximizing())
        {
            frameProvider.ApplyLatestPose();
            frameProvider.ProjectCalibrationPattern();
            Calc2DPatternCorners();
            Step1ProgressDraw();
            return;
        }

        // SystemIdle lets input and rendering run between solver passes.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(Step1));
    }
    #endregion
    #region Step 2

    public void StartReprojection()
    {
        // Does nothing unless Step 1 has finished and at least two images exist.
        if (frameProvider.IsMaximizing() && scene.Images.Count >= 2)
        {
            startTime = DateTime.Now;
            // Also enables pixel aspect, which the constructor leaves unset.
            CalibrationRefiner.EnablePrincipalPoint = true;
            CalibrationRefiner.EnableRadialDistortion = true;
            CalibrationRefiner.EnableK2 = true;
            CalibrationRefiner.EnableSkew = true;
            CalibrationRefiner.EnablePixelAspect = true;
            frame = new CalibrationOptimizer(scene);
            frameSolver = new DifferentialEvolutionSolver(frame, new DifferentialEvolutionOperator());
            frameSolver.range = 1d;
            frameSolver.populationSize = frame.GetSampleCount();
            frameSolver.crossoverRate = 0.8;
            frameSolver.mutationFactor = 0.9;
            // The first Solve runs synchronously before later passes are queued.
            frameSolver.Solve();
            frame.ApplyDefaultParameters();
            scene.RepaintAndPresent();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(Step2));
        }
    }

    private void Step2()
    {
        frameSolver.Solve();
        frame.ApplyDefaultParameters();
        Step1Progress(frameSolver.GetGenerationCount(), frame.MaxEvaluations);
        Step1ProgressDraw();
        scene.RepaintAndPresent();
        if (frame.IsMaximizing())
        {
            // Recomputes the error with the final parameters before the last refresh.
            frame.ComputeError(frame.GetParameters());
            frame.ApplyDefaultParameters();
            Step1ProgressDraw();
            return;
        }
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(Step2));
    }
    #endregion


    #region Command
    private void Step1ProgressDraw()
    {
        scene.RepaintAndPresent();

        OnPropertyChanged("K1");
        OnPropertyChanged("K2");
        OnPropertyChanged("FieldOfView");
        OnPropertyChanged("PrincipalPoint");
        OnPropertyChanged("Skew");
        OnPropertyChanged("PixelAspectRatio");
        OnPropertyChanged("ImageAngle");
    }

    /// <summary>
    /// Remaining time is seconds per generation times generations left; 20 s after 10 of 50 gives 2
    /// s x 40 = 80 s. It is clamped at zero, and nothing updates while current is 0.
    /// </summary>
    private void Step1Progress(int current, int total)
    {
        elapsed = DateTime.Now - startTime;
        if (current > 0)
        {
            double s = elapsed.TotalSeconds / current;
            double Rem = Math.Max(total - current, 0);
            remaining = TimeSpan.FromSeconds(s * Rem);
            OnPropertyChanged("ElapsedTime");
            OnPropertyChanged("RemainingTime");
        }
    }

    #endregion
}
