/*
 * Scores candidate animation frames for a character by rendering them through CameraViewRenderer
 * and combining that with PoseSolver's results. The constructor wires the renderer, solver and
 * WorkerDispatcher to one model and seeds the current frame from the bind pose. ComputeCollisions
 * is the main path. It fills each frame's matrix cache, dispatches frames when there is more than
 * one, renders per camera or for the current camera only, and accumulates into results. It then
 * hands results to the dispatcher or straight to the solver. The flag accessors pass through to
 * PoseSolver settings.
 */
#pragma warning disable 1591


public sealed class CharacterRenderer : EnergyFunctionBase
{
    private CharacterModel model;

    private CameraViewRenderer viewRenderer;

    private PoseSolver poseSolver;

    private WorkerDispatcher dispatcher;

    private double[] buffer;

    private telriNor.CharacterAnimation.Character3D character;
    /// <summary>
    /// Optional per-camera brightness indexed by camera number; when null every camera renders at
    /// brightness 1. When set and flag one is on, it needs an entry for every camera in the model.
    /// </summary>
    public float[] cameraWeights;

    public CharacterRenderer(CharacterModel characterModel, int viewWidth, int viewHeight)
    {
        model = characterModel;
        viewRenderer = new CameraViewRenderer(characterModel, viewWidth, viewHeight);
        poseSolver = new PoseSolver(characterModel);
        dispatcher = new WorkerDispatcher(poseSolver);
        buffer = new double[1];
        character = characterModel.Character3D;
        // The frame is set through SetCurrentFrame so the view renderer and pose solver hold the
        // same frame object before its pose and cache are filled.
        SetCurrentFrame(new AnimationFrame());
        GetCurrentFrame().pose = character.BindPose.Clone();
        // The cache holds absolute transforms of the cloned bind pose, so the starting frame is
        // usable before any solve.
        GetCurrentFrame().matrixCache = character.ToAbsolutePose(GetCurrentFrame().pose);
        // Starting settings are UseRoot and UseAbsolutePose on and UseLimbs off; the spine setting
        // is left as PoseSolver has it.
        SetFlagOne(true);
        SetFlagTwo(true);
        SetFlagThree(false);
    }

    public bool GetFlagOne()
    {
        return poseSolver.UseRoot;
    }

    public void SetFlagOne(bool value)
    {
        poseSolver.UseRoot = value;
    }

    public bool GetFlagTwo()
    {
        return poseSolver.UseAbsolutePose;
    }

    public void SetFlagTwo(bool value)
    {
        poseSolver.UseAbsolutePose = value;
    }

    public bool GetFlagThree()
    {
        return poseSolver.UseLimbs;
    }

    public void SetFlagThree(bool value)
    {
        poseSolver.UseLimbs = value;
    }

    public bool GetFlagFour()
    {
        return poseSolver.IsSpineEnabled();
    }

    public void SetFlagFour(bool value)
    {
        poseSolver.SetSpineEnabled(value);
    }

    /// <summary>
    /// Primary and secondary counts report the view renderer's width and height.
    /// </summary>
    public int GetPrimaryCount()
    {
        return viewRenderer.GetViewWidth();
    }

    public int GetSecondaryCount()
    {
        return viewRenderer.GetViewHeight();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override Microsoft.Xna.Framework.Graphics.Texture2D[] GetRenderTargets()
    {
        return viewRenderer.GetRenderTargets();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetRenderTargets(Microsoft.Xna.Framework.Graphics.Texture2D[] targets)
    {
        viewRenderer.SetRenderTargets(targets);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override Microsoft.Xna.Framework.Graphics.Texture2D[] GetBackTargets()
    {
        return viewRenderer.GetBackTargets();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetBackTargets(Microsoft.Xna.Framework.Graphics.Texture2D[] targets)
    {
        viewRenderer.SetBackTargets(targets);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override AnimationFrame GetCurrentFrame()
    {
        return viewRenderer.GetCurrentFrame();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetCurrentFrame(AnimationFrame frame)
    {
        // Both helpers are updated together so they always work on the same frame.
        viewRenderer.SetCurrentFrame(frame);
        poseSolver.SetCurrentFrame(frame);
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
    {
        // Frames without a pose of their own all share this one array, computed from the
        // character's current pose; frames with a pose have their cache set to null.
        Microsoft.Xna.Framework.Matrix[] absolutePose = character.ToAbsolutePose(character.CurrentPose);
        int i;
        for (i = 0; i < frames.Length; i++)
        {
            if (frames[i].pose == null)
            {
                frames[i].matrixCache = absolutePose;
            }
            else
            {
                frames[i].matrixCache = null;
            }
        }
        bool useDispatcher = true;
        // A single frame skips the dispatcher and is instead passed directly to poseSolver after
        // rendering.
        if (frames.Length == 1)
        {
            useDispatcher = false;
        }
        if (useDispatcher)
        {
            dispatcher.DispatchItems(frames);
        }
        bool render = true;
        if (render)
        {
            // With flag one on, every model camera is rendered in turn, weighted by its
            // cameraWeights entry. Otherwise only the model's current camera renders, at
            // brightness 1.
            if (GetFlagOne())
            {
                for (int camera = 0; camera < model.Cameras.Count; camera++)
                {
                    if (cameraWeights != null) { viewRenderer.brightness = cameraWeights[camera]; } else { viewRenderer.brightness = 1; }

                    viewRenderer.cameraIndex = camera;
                    viewRenderer.RenderFrames(frames);
                }
            }
            else
            {
                viewRenderer.brightness = 1;
                viewRenderer.cameraIndex = model.CurrentCameraIndex;
                viewRenderer.RenderFrames(frames);
            }
        }
        if (render)
        {
            // Rendered contributions are written into results before the dispatcher or solver
            // handles them.
            viewRenderer.AccumulateResults(results);
        }
        if (useDispatcher)
        {
            dispatcher.DispatchValues(results);
        }
        else
        {
            poseSolver.ComputeCollisions(frames, results);
        }
        EnergyFunctionBase.Discard(results);
    }

    public override Microsoft.Xna.Framework.Graphics.Texture2D GetOutputTexture()
    {
        // The current camera is selected first, because ComputeCollisions may have left the index
        // on the last camera it rendered.
        viewRenderer.cameraIndex = model.CurrentCameraIndex;
        return viewRenderer.GetOutputTexture();
    }
}
