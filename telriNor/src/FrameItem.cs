/// <summary>
/// Base for frame-level pose optimizations driven by a differential evolution solver. Prepare must
/// run first: it snapshots the model's current state into BaseState, lets the subclass set itself
/// up, and sizes the parameter vector, the sample frames and the cost buffer. Each Evaluate turns
/// the population into frames through a ParallelRunner, has the shared cost function add collision
/// costs, then adds the subclass's ExtraCost. GetResultState applies the solver's current
/// parameters to one reused frame, so each call overwrites the previous result.
/// </summary>
public abstract class FrameItem : OptimizationProblem
{
    private AnimationFrame[] frames;
    
    private double[] costs;
    
    private ParallelRunner runner;
    
    private SwitchableCostFunction costFunction;
    
    protected AnimationFrame BaseState;
    
    protected int IterationCount;
    
    protected CharacterModel Context;
    
    public abstract int MaxIterations();
    
    protected abstract void Initialize(CharacterModel model);
    
    public abstract void ApplyParameters(double[] parameters, AnimationFrame frame);
    
    protected abstract double ExtraCost(double[] parameters);
    
    private AnimationFrame resultState = new AnimationFrame();
    
    protected FrameItem()
    {
    }
    
    public AnimationFrame GetResultState()
    {
        double[] parameters = this.GetParameters();
        this.ApplyParameters(parameters, this.resultState);
        return this.resultState;
    }
    
    public override bool IsMaximizing()
    {
        // True once the generation count recorded by the last Evaluate reaches MaxIterations.
        return (this.IterationCount >= this.MaxIterations());
    }
    
    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] population)
    {
        System.Array.Clear(this.frames, 0, this.frames.Length);
        this.runner.Run(population, this.frames);
        // The cost function accumulates into this buffer, so it is zeroed every generation.
        System.Array.Clear(this.costs, 0, this.costs.Length);
        this.costFunction.ComputeCollisions(this.frames, this.costs);
        for (int i = 0; (i < this.frames.Length); i = (i + 1))
        {
            // Pairs frame i with population row i, so the population must have at least as many
            // rows as there are sample frames.
            double extra = this.ExtraCost(population[i]);
            this.costs[i] += extra;
        }
        this.IterationCount = solver.GetGenerationCount();
        return this.costs;
    }
    
    public void Prepare(CharacterModel model)
    {
        this.Context = model;
        model.Character3DVisualizer.Skin.SetRendering(false);
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetBackTargets(model.PrimaryForeground);
        this.costFunction = model.CostFunction;
        this.BaseState = new AnimationFrame();
        this.BaseState.motion = null;
        this.BaseState.appearance = model.Character3DVisualizer.Skin.GetAppearance().Clone();
        // Runs before the pose is cloned so an override can adjust the current pose that BaseState
        // starts from.
        this.OnBindPose(model.Character3D.CurrentPose);
        this.BaseState.pose = model.Character3D.CurrentPose.Clone();
        this.BaseState.matrixCache = model.Character3D.ToAbsolutePose(this.BaseState.pose);
        // Carries positions, scales and rotations over from the frame the cost function held
        // before BaseState replaces it.
        if ((this.costFunction.GetCurrentFrame() != null))
        {
            this.BaseState.positions = this.costFunction.GetCurrentFrame().positions;
            this.BaseState.scales = this.costFunction.GetCurrentFrame().scales;
            this.BaseState.rotations = this.costFunction.GetCurrentFrame().rotations;
        }
        this.costFunction.SetCurrentFrame(this.BaseState);
        // Initialize comes before the parameter and sample counts are read because subclasses may
        // compute those counts from state it sets up.
        this.Initialize(model);
        this.SetParameters(new double[this.GetParameterCount()]);
        this.frames = new AnimationFrame[this.GetSampleCount()];
        this.costs = new double[this.frames.Length];
        for (int i = 0; (i < this.frames.Length); i = (i + 1))
        {
            this.frames[i] = new AnimationFrame();
        }
        this.runner = new ParallelRunner(this);
        this.costFunction.SetWeights(FrameItem.ComputeCameraWeights(this.BaseState.pose.Translation, model));
        this.costFunction.PrepareFrame(this.GetSampleCount(), model);
    }
    
    /// <summary>
    /// Returns each camera's squared distance to position divided by the sum, so farther cameras
    /// weigh more; distances 1 and 2 give 1/5 = 0.2 and 4/5 = 0.8.
    /// </summary>
    public static float[] ComputeCameraWeights(Microsoft.Xna.Framework.Vector3 position, CharacterModel model)
    {
        float[] weights = new float[model.Cameras.Count];
        float total = 0f;
        for (int i = 0; (i < model.Cameras.Count); i = (i + 1))
        {
            float distance = (model.Cameras[i].Position - position).Length();
            float squared = (distance * distance);
            weights[i] = squared;
            total = (total + squared);
        }
        for (int j = 0; (j < model.Cameras.Count); j = (j + 1))
        {
            weights[j] = (weights[j] / total);
        }
        return weights;
    }
    
    public virtual telriNor.CharacterAnimation.Pose3D TransformPose(telriNor.CharacterAnimation.Pose3D pose)
    {
        return pose;
    }
    
    public virtual void OnBindPose(telriNor.CharacterAnimation.Pose3D pose)
    {
    }

    public virtual void OnPoseApplied(telriNor.CharacterAnimation.Pose3D pose)
    {
    }
    
    public virtual void OnAppearanceApplied(telriNor.CharacterAnimation.ActorAppearance appearance)
    {
    }
}
