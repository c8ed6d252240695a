/// <summary>
/// Scores candidate poses by self-collision. For each frame it converts the pose to absolute bone
/// matrices, caches them on the frame and adds a smoothed collision penalty to that frame's cost
/// slot. The texture getters and setters only hold arrays for the caller, and no output texture is
/// produced.
/// </summary>
public sealed class CollisionCostEvaluator : EnergyFunctionBase
{
    private telriNor.CharacterAnimation.Character3D character;
    
    private CharacterModel model;
    
    private Microsoft.Xna.Framework.Graphics.Texture2D[] renderTargets;
    
    private Microsoft.Xna.Framework.Graphics.Texture2D[] backTargets;
    
    public CollisionCostEvaluator(CharacterModel model)
    {
        this.model = model;
        this.character = model.Character3D;
    }
    
    public override Microsoft.Xna.Framework.Graphics.Texture2D[] GetRenderTargets()
    {
        return this.renderTargets;
    }
    
    public override void SetRenderTargets(Microsoft.Xna.Framework.Graphics.Texture2D[] targets)
    {
        this.renderTargets = targets;
    }
    
    public override Microsoft.Xna.Framework.Graphics.Texture2D[] GetBackTargets()
    {
        return this.backTargets;
    }
    
    public override void SetBackTargets(Microsoft.Xna.Framework.Graphics.Texture2D[] targets)
    {
        this.backTargets = targets;
    }
    
    public override Microsoft.Xna.Framework.Graphics.Texture2D GetOutputTexture()
    {
        return null;
    }
    
    public override void ComputeCollisions(AnimationFrame[] frames, double[] costs)
    {
        for (int i = 0; (i < frames.Length); i = (i + 1))
        {
            frames[i].matrixCache = this.character.ToAbsolutePose(frames[i].pose);
            // Adds rather than assigns, so callers must zero or preset the costs beforehand.
            costs[i] += this.CollisionCost(frames[i].matrixCache);
        }
        EnergyFunctionBase.Discard(costs);
    }
    
    private double CollisionCost(Microsoft.Xna.Framework.Matrix[] absolutePose)
    {
        double cost = this.character.GetCostOfCollision(absolutePose);
        return SmoothCost(cost, this.AverageDistance);
    }
    
    /// <summary>
    /// The arctangent term rises steeply for small costs and then levels toward pi/2, while the
    /// linear term keeps growing; e.g. cost 0.1 gives (0.785 + 0.05) * scale.
    /// </summary>
    public static double SmoothCost(double cost, double scale)
    {
        return ((System.Math.Atan((cost * 10)) + (cost * 0.5)) * scale);
    }
}
