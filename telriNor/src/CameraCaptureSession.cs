/*
 * Builds an energy function that sends animation frames through a projector chosen by camera
 * count, a pose solver, an optional contact map renderer and a texture deformer. The session keeps
 * no flags of its own: each Is/Set accessor reads or writes a solver property, and SetCapturing
 * also switches the projector. The current frame is shared, since SetCurrentFrame hands the same
 * frame to every component while GetCurrentFrame reads it back from the projector.
 * ComputeCollisions and PrepareFrame follow the bypass flag: when it is set only the deformer
 * works, otherwise projector, solver and contact map run in a fixed order.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Energy function that combines the projector, the pose solver, the contact map and the texture deformer.
/// </summary>
public sealed class CameraCaptureSession : EnergyFunctionBase
{
    private CharacterModel model;
    private ProjectorBase projector;
    private PoseSolver solver;
    private WorkerDispatcher dispatcher;
    private ContactMapRenderer contactMapRenderer;
    private PoseTextureDeformer deformer;
    private double[] scratchResults;
    private Character3D character;

    public float[] Weights;

    public CameraCaptureSession(CharacterModel model, int renderSize, string[] names)
    {
        this.model = model;
        // Two cameras select DepthPackingPass and four select MultiPassRenderer; any other count,
        // including zero or three, falls back to ViewTileRenderer, and every choice gets the same
        // render size, the value 128 and the names.
        if (model.Cameras.Count == 2)
        {
            this.projector = new DepthPackingPass(model, renderSize, false, 128, names);
        }
        else if (model.Cameras.Count == 4)
        {
            this.projector = new MultiPassRenderer(model, renderSize, false, 128, names);
        }
        else
        {
            this.projector = new ViewTileRenderer(model, renderSize, false, 128, names);
        }
        this.solver = new PoseSolver(model);
        // The dispatcher wraps this same solver instance, so the work it dispatches acts on this
        // session's solver.
        this.dispatcher = new WorkerDispatcher(this.solver);
        this.contactMapRenderer = new ContactMapRenderer(model);
        this.deformer = new PoseTextureDeformer(model);
        this.scratchResults = new double[1];
        this.character = model.Character3D;

        // The frame must be installed before its pose is written, because GetCurrentFrame reads it
        // back from the projector; the bind pose is cloned so later edits to the frame's pose
        // leave the character's bind pose untouched, and the matrix cache is built from that same
        // pose.
        SetCurrentFrame(new AnimationFrame());
        GetCurrentFrame().pose = this.character.BindPose.Clone();
        GetCurrentFrame().matrixCache = this.character.ToAbsolutePose(GetCurrentFrame().pose);
        // Starts with capturing on and hidden and locked off; SetCapturing needs the projector, so
        // it can only run after the projector is built.
        SetCapturing(true);
        SetHidden(false);
        SetLocked(false);
    }

    public bool IsCapturing()
    {
        return this.solver.UseRoot;
    }

    /// <summary>
    /// Writes two components at once, the solver's root flag and the projector's all-cameras mode,
    /// so the two stay in step.
    /// </summary>
    public void SetCapturing(bool value)
    {
        this.solver.UseRoot = value;
        this.projector.SetUseAllCameras(value);
    }

    public bool IsHidden()
    {
        return this.solver.UseAbsolutePose;
    }

    public void SetHidden(bool value)
    {
        this.solver.UseAbsolutePose = value;
    }

    public bool IsLocked()
    {
        return this.solver.UseLimbs;
    }

    public void SetLocked(bool value)
    {
        this.solver.UseLimbs = value;
    }

    public bool HasPendingChanges()
    {
        return this.solver.IsSpineEnabled();
    }

    public void RequestRedraw(bool value)
    {
        this.solver.SetSpineEnabled(value);
    }

    public bool IsBypassed()
    {
        return this.solver.Disabled;
    }

    public void SetBypassed(bool value)
    {
        this.solver.Disabled = value;
    }

    public bool IsEnabled()
    {
        return this.solver.UseArms;
    }

    public void SetEnabled(bool value)
    {
        this.solver.UseArms = value;
    }

    public bool IsExporting()
    {
        return this.solver.UseToes;
    }

    public void SetExporting(bool value)
    {
        this.solver.UseToes = value;
    }

    public int GetFrameCount()
    {
        return this.projector.GetTileWidth();
    }

    public int GetActiveCamera()
    {
        return this.projector.GetTileHeight();
    }

    public override Texture2D[] GetRenderTargets()
    {
        return this.projector.GetRenderTargets();
    }

    public override void SetRenderTargets(Texture2D[] targets)
    {
        this.projector.SetRenderTargets(targets);
    }

    public override Texture2D[] GetBackTargets()
    {
        return this.projector.GetBackTargets();
    }

    public override void SetBackTargets(Texture2D[] targets)
    {
        this.projector.SetBackTargets(targets);
    }

    public override AnimationFrame GetCurrentFrame()
    {
        return this.projector.GetCurrentFrame();
    }

    /// <summary>
    /// Every component receives the same frame object, so they all work on one shared pose and
    /// matrix cache.
    /// </summary>
    public override void SetCurrentFrame(AnimationFrame frame)
    {
        this.projector.SetCurrentFrame(frame);
        this.solver.SetCurrentFrame(frame);
        if (this.contactMapRenderer != null)
            this.contactMapRenderer.SetCurrentFrame(frame);
        this.deformer.SetCurrentFrame(frame);
    }

    public override Pose3D GetCurrentPose()
    {
        return this.solver.GetCurrentPose();
    }

    public override void SetCurrentPose(Pose3D pose)
    {
        this.solver.SetCurrentPose(pose);
    }

    public override Pose3D GetReferencePose()
    {
        return this.solver.GetReferencePose();
    }

    public override void SetReferencePose(Pose3D pose)
    {
        this.solver.SetReferencePose(pose);
    }

    /// <summary>
    /// With bypass set, only the deformer fills the results. Otherwise more than one frame is
    /// handed to the dispatcher before rendering and its values are collected after readback, while
    /// a single frame is scored by the solver directly. For example, three frames go DispatchItems,
    /// render, ReadBackResults, DispatchValues, but one frame goes render, solver, ReadBackResults.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
    {
        if (IsBypassed())
        {
            this.deformer.ComputeCollisions(frames, results);
            return;
        }

        bool useDispatcher = true;
        if (frames.Length == 1)
            useDispatcher = false;

        if (useDispatcher && this.dispatcher != null)
            this.dispatcher.DispatchItems(frames);

        // The projector path runs only when back targets are present; without them the contact
        // map, if there is one, writes its term into the results directly.
        bool useProjector = !IsBypassed() && GetBackTargets() != null;
        if (useProjector)
        {
            this.projector.RenderPoseSet(frames);
            if (this.contactMapRenderer != null)
                this.contactMapRenderer.RenderPoses(frames.Length, this.projector.GetPoseBatch());
        }
        else if (this.contactMapRenderer != null)
        {
            this.contactMapRenderer.ComputeCollisions(frames, results);
        }

        // A single frame is scored by the solver on this call path, but only when a dispatcher
        // exists.
        if (!useDispatcher && this.dispatcher != null)
            this.solver.ComputeCollisions(frames, results);

        // Readback comes after the solver step, and the contact map gets the results only after
        // the projector has written into them.
        if (useProjector)
        {
            this.projector.ReadBackResults(results);
            if (this.contactMapRenderer != null)
                this.contactMapRenderer.AccumulateCollisions(frames, results);
        }

        if (useDispatcher && this.dispatcher != null)
            this.dispatcher.DispatchValues(results);

        EnergyFunctionBase.Discard(results);
    }

    public override Texture2D GetOutputTexture()
    {
        return this.projector.GetOutputTexture();
    }

    /// <summary>
    /// The base class is prepared first; under bypass only the deformer is prepared, so the
    /// projector, solver and contact map keep their previous frame state.
    /// </summary>
    public override void PrepareFrame(int frameIndex, CharacterModel model)
    {
        base.PrepareFrame(frameIndex, model);
        if (IsBypassed())
        {
            this.deformer.PrepareFrame(frameIndex, model);
            return;
        }

        this.projector.PrepareFrame(frameIndex, model);
        this.solver.PrepareFrame(frameIndex, model);
        if (this.contactMapRenderer != null)
            this.contactMapRenderer.PrepareFrame(frameIndex, model);
    }
}
