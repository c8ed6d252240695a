/*
 * Combines several cost components into one evaluator for batches of candidate animation frames.
 * The constructor builds each component from the same model and seeds the current frame with the
 * bind pose. SetCurrentFrame forwards the frame to five components but not to footSlideTerm or
 * poseScorer. ComputeCollisions first fills matrix caches, either by rendering through one or all
 * cameras or, with a fixed camera, by converting poses directly. It then lets each component write
 * into the shared results array and folds in the render results last.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PoseSolver2 : EnergyFunctionBase
{
    readonly CharacterModel model;
    readonly CameraViewRenderer cameraRenderer;
    readonly CostFieldRenderer costFieldRenderer;
    readonly CollisionCostEvaluator collisionEvaluator;
    readonly CharacterFrameSource frameSource;
    readonly TwistEnergyCalculator twistCalculator;
    readonly FootSlideTerm footSlideTerm;
    readonly PoseScorer poseScorer;
    readonly double[] costBuffer;
    private Character3D character;

    public bool EnableSecondaryMotion;
    public bool IsFixedCamera;
    /// <summary>
    /// Indexed by camera index, so when UseAllCameras is set it needs at least model.Cameras.Count
    /// entries.
    /// </summary>
    public float[] CameraWeights;
    public bool UseAllCameras = true;
    public bool EnableConstraints = true;

    public PoseSolver2(CharacterModel model, int width, int height)
    {
        this.model = model;
        cameraRenderer = new CameraViewRenderer(model, width, height);
        costFieldRenderer = new CostFieldRenderer(model);
        collisionEvaluator = new CollisionCostEvaluator(model);
        frameSource = new CharacterFrameSource(model);
        twistCalculator = new TwistEnergyCalculator(model);
        footSlideTerm = new FootSlideTerm(model);
        poseScorer = new PoseScorer(model);
        costBuffer = new double[1];
        character = model.Character3D;

        // The frame goes through SetCurrentFrame so every forwarded component receives it; pose
        // and matrix cache are then filled through GetCurrentFrame.
        SetCurrentFrame(new AnimationFrame());
        GetCurrentFrame().pose = character.BindPose.Clone();
        GetCurrentFrame().matrixCache = character.ToAbsolutePose(GetCurrentFrame().pose);
    }

    public override Texture2D[] GetRenderTargets()
    {
        return cameraRenderer.GetRenderTargets();
    }

    public override void SetRenderTargets(Texture2D[] value)
    {
        cameraRenderer.SetRenderTargets(value);
    }

    public override Texture2D[] GetBackTargets()
    {
        return cameraRenderer.GetBackTargets();
    }

    public override void SetBackTargets(Texture2D[] value)
    {
        cameraRenderer.SetBackTargets(value);
    }

    public override AnimationFrame GetCurrentFrame()
    {
        return cameraRenderer.GetCurrentFrame();
    }

    public override void SetCurrentFrame(AnimationFrame value)
    {
        cameraRenderer.SetCurrentFrame(value);

        costFieldRenderer.SetCurrentFrame(value);
        collisionEvaluator.SetCurrentFrame(value);
        frameSource.SetCurrentFrame(value);
        twistCalculator.SetCurrentFrame(value);
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
    {
        // Computed once; frames without a pose take the character's current pose as their matrix
        // cache, so later steps have matrices for every frame.
        var currentAbsolutePose = character.ToAbsolutePose(character.CurrentPose);
        for (int j = 0; j < frames.Length; j++)
        {
            if (frames[j].pose == null)
                frames[j].matrixCache = currentAbsolutePose;
        }

        // Only this branch renders; in fixed-camera mode posed frames get their matrix cache from
        // ToAbsolutePose below instead.
        if (!IsFixedCamera)
        {
            if (UseAllCameras)
            {
                for (int j = 0; j < model.Cameras.Count; j++)
                {
                    // Each camera's brightness comes from CameraWeights[j], or is 1 when no
                    // weights are set.
                    if (CameraWeights != null)
                        cameraRenderer.brightness = CameraWeights[j];
                    else
                        cameraRenderer.brightness = 1.0f;
                    cameraRenderer.cameraIndex = j;
                    cameraRenderer.RenderFrames(frames);
                }
            }
            else
            {
                // The single-camera path uses model.CurrentCameraIndex at full brightness.
                cameraRenderer.brightness = 1.0f;
                cameraRenderer.cameraIndex = model.CurrentCameraIndex;
                cameraRenderer.RenderFrames(frames);
            }
        }
        else
        {
            for (int j = 0; j < frames.Length; j++)
            {
                if (frames[j].pose != null)
                    frames[j].matrixCache = character.ToAbsolutePose(frames[j].pose);
            }
        }

        // These components run after the matrix caches are prepared, and all of them share the
        // same results array.
        costFieldRenderer.ComputeCollisions(frames, results);
        collisionEvaluator.ComputeCollisions(frames, results);
        twistCalculator.ComputeCollisions(frames, results);
        poseScorer.ComputeCollisions(frames, results);

        // Foot sliding is costed only with EnableSecondaryMotion; frameSource runs only with
        // EnableConstraints, which defaults to true.
        if (EnableSecondaryMotion)
            footSlideTerm.ComputeCollisions(frames, results);

        if (EnableConstraints)
            frameSource.ComputeCollisions(frames, results);

        if (!IsFixedCamera)
        {
            // Render results are folded in last, and only when rendering happened above.
            cameraRenderer.AccumulateResults(results);
        }
    }

    public override Texture2D GetOutputTexture()
    {
        // ComputeCollisions can leave cameraIndex on the last camera of the all-cameras loop, so
        // it is reset to the current camera first.
        cameraRenderer.cameraIndex = model.CurrentCameraIndex;
        return cameraRenderer.GetOutputTexture();
    }
}
