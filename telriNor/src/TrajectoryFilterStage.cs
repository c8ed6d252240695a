/*
 * Frame optimizer stage that starts at the region of interest's begin frame. Jitter is removed
 * before it starts, and each frame's pose is solved by a PoseSolver3 and a PoseRefiner.
 * Trajectories then get one filter pass: over the whole region on finish, or around the current
 * frame on stop.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using telriNor.MotionCapture;

public sealed class TrajectoryFilterStage : FrameOptimizer {

    public TrajectoryFilterStage(MocapContext context) : base(context) {
    }

    public override int BeginFrame {
        get { return Context.Project.RegionOfInterest.BeginFrame; }
    }

    protected override void InitializeFilterPasses() {
    }

    protected override void OnStart() {
        JitterRemover.RemoveJitter(Context);
        base.OnStart();
    }

    protected override void Finish() {
        Context.TrajectoryFilterPasses = 1;
        Context.FilterTrajectoriesAroundRegion(Context.Project.RegionOfInterest.BeginFrame, Context.Project.RegionOfInterest.EndFrame);
        Context.AutoSave();
        Context.Scene.ProgressIndicator.SetEnabled(false);
    }

    public override void Stop() {
        base.Stop();
        Context.TrajectoryFilterPasses = 1;
        Context.FilterTrajectoriesAroundCurrentFrame();
    }

    protected override void OnComplete() {
        // Gives the cost function's current frame the stored frame's positions, scales and
        // rotations before base completion.
        Context.Scene.CostFunction.GetCurrentFrame().positions = Context.Project.Frames[Context.CurrentFrame].positions;
        Context.Scene.CostFunction.GetCurrentFrame().scales = Context.Project.Frames[Context.CurrentFrame].scales;
        Context.Scene.CostFunction.GetCurrentFrame().rotations = Context.Project.Frames[Context.CurrentFrame].rotations;
        base.OnComplete();
    }

    protected override void StoreResultPose() {
        // The target pose and the working pose each get their own clone of the result.
        Context.Project.Frames[Context.CurrentFrame].targetPose = optimizer.GetResult().pose.Clone();
        Context.Project.Frames[Context.CurrentFrame].pose = optimizer.GetResult().pose.Clone();
    }

    protected override void ConfigureOptimizer() {
        optimizer.AddItem(new PoseSolver3());
        optimizer.AddItem(new PoseRefiner());
        // The optimizer does not repaint when it finishes.
        optimizer.RepaintOnFinish = false;
    }
}
