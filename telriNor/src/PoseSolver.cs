/*
 * Combines several cost terms into one energy function over animation frames. The constructor
 * builds every term from the same model and seeds a frame holding a clone of the bind pose with
 * its absolute matrices. SetCurrentFrame hands one frame to every term, while GetCurrentFrame
 * reads it back from costFieldRenderer alone. PrepareFrame and ComputeCollisions run three terms
 * unconditionally and the others according to the public Use flags, every term receiving the same
 * frames and costs arrays.
 */
using System.Windows.Controls;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

public sealed class PoseSolver : EnergyFunctionBase
{
    private CharacterModel model;

    public bool UseRoot = true;

    public bool UseAbsolutePose;

    public bool UseLimbs;

    /// <summary>
    /// Checked only in ComputeCollisions; PrepareFrame still prepares every selected term.
    /// </summary>
    public bool Disabled;

    /// <summary>
    /// Gates clavicleTracker in both PrepareFrame and ComputeCollisions.
    /// </summary>
    public bool UseArms = true;

    /// <summary>
    /// Gates rotationDeltaSource in both PrepareFrame and ComputeCollisions.
    /// </summary>
    public bool UseToes = true;
    
    public float[] Weights;

    private Texture2D[] renderTargets;

    private Texture2D[] backTargets;

    private CostFieldRenderer costFieldRenderer;        

    private CharacterFrameSource frameSource;
    
    private TwistEnergyCalculator twistEnergy;
    
    private FootSlideTerm footSlide;

    private FootHeightPenalty footHeight;
    
    private PoseScorer poseScorer;
    
    private BoneRotationDeltaSource rotationDeltaSource;

    private ClavicleTracker clavicleTracker;
    
    private RotationErrorEvaluator rotationError;
    
    private Character3D character;


    public PoseSolver(CharacterModel model)
    {
        this.model = model;
        costFieldRenderer = new CostFieldRenderer(model);
        
        frameSource = new CharacterFrameSource(model);            
        
        twistEnergy = new TwistEnergyCalculator(model);
        
        footSlide = new FootSlideTerm(model);
        
        footHeight = new FootHeightPenalty(model);
        
        poseScorer = new PoseScorer(model);
        
        rotationDeltaSource = new BoneRotationDeltaSource(model);
        
        clavicleTracker = new ClavicleTracker(model);
        
        rotationError = new RotationErrorEvaluator(model);
        
        character = model.Character3D;

        // This call must come after all terms are constructed, because SetCurrentFrame passes the
        // frame to each of them and would hit a null field otherwise.
        SetCurrentFrame(new AnimationFrame());
        GetCurrentFrame().pose = character.BindPose.Clone();
        // The matrix cache is built from the frame's own pose, so the first frame already has
        // absolute matrices that match it.
        GetCurrentFrame().matrixCache = character.ToAbsolutePose(GetCurrentFrame().pose);
    }


    /// <summary>
    /// Spine enabling is stored in the twist term's useShoulders field; the getter and setter read
    /// and write it directly.
    /// </summary>
    public bool IsSpineEnabled()
    {
        return twistEnergy.useShoulders;
    }

    public void SetSpineEnabled(bool enabled)
    {
        twistEnergy.useShoulders = enabled;
    }

    /// <summary>
    /// This energy produces no output texture; render and back targets are only stored and handed
    /// back as given.
    /// </summary>
    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] targets)
    {
        renderTargets = targets;
    }

    public override Texture2D[] GetBackTargets()
    {
        return backTargets;
    }

    public override void SetBackTargets(Texture2D[] targets)
    {
        backTargets = targets;
    }

    /// <summary>
    /// Relies on SetCurrentFrame having given every term the same frame, so one term's copy stands
    /// for all.
    /// </summary>
    public override AnimationFrame GetCurrentFrame()
    {
        return costFieldRenderer.GetCurrentFrame();
    }

    public override void SetCurrentFrame(AnimationFrame frame)
    {
        costFieldRenderer.SetCurrentFrame(frame);
        frameSource.SetCurrentFrame(frame);
        twistEnergy.SetCurrentFrame(frame);
        footSlide.SetCurrentFrame(frame);
        footHeight.SetCurrentFrame(frame);
        poseScorer.SetCurrentFrame(frame);
        rotationDeltaSource.SetCurrentFrame(frame);
        clavicleTracker.SetCurrentFrame(frame);
        rotationError.SetCurrentFrame(frame);
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] costs)
    {
        // Returns before any term runs, leaving costs exactly as passed in.
        if (Disabled)
        {
            return;
        }

        // These three terms run on every enabled call; the following ones depend on the Use flags.
        costFieldRenderer.ComputeCollisions(frames, costs);            

        twistEnergy.ComputeCollisions(frames, costs);

        poseScorer.ComputeCollisions(frames, costs);

        if (UseToes)
        {
            rotationDeltaSource.ComputeCollisions(frames, costs);
        }

        if (UseArms)
        {
            clavicleTracker.ComputeCollisions(frames, costs);
        }

        if (UseLimbs)
        {
            footSlide.ComputeCollisions(frames, costs);
            footHeight.ComputeCollisions(frames, costs);
        }

        // Absolute matrices are rebuilt before frameSource runs so it sees matrices matching each
        // frame's pose. Frames with no pose all share the one array built from the character's
        // current pose; with three frames where only the second has a null pose, that frame gets
        // currentPose and the other two get their own arrays.
        if (UseAbsolutePose)
        {
            Microsoft.Xna.Framework.Matrix[] currentPose = character.ToAbsolutePose(character.CurrentPose);

            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i].pose == null)
                {
                    frames[i].matrixCache = currentPose;
                }
                else
                {
                    frames[i].matrixCache = character.ToAbsolutePose(frames[i].pose);
                }
            }

            frameSource.ComputeCollisions(frames, costs);
        }
    }

    /// <summary>
    /// The base is prepared first, then the same terms and flags as ComputeCollisions, plus
    /// rotationError, except that Disabled is not consulted here.
    /// </summary>
    public override void PrepareFrame(int index, CharacterModel model)
    {
        base.PrepareFrame(index, model);

        rotationError.PrepareFrame(index, model);
        costFieldRenderer.PrepareFrame(index, model);
        twistEnergy.PrepareFrame(index, model);
        poseScorer.PrepareFrame(index, model);

        if (UseToes)
        {
            rotationDeltaSource.PrepareFrame(index, model);
        }

        if (UseArms)
        {
            clavicleTracker.PrepareFrame(index, model);
        }

        if (UseLimbs)
        {
            footSlide.PrepareFrame(index, model);
            footHeight.PrepareFrame(index, model);
        }

        if (UseAbsolutePose)
        {
            frameSource.PrepareFrame(index, model);
        }
    }
}
