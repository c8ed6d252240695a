/*
 * Scores animation frames by balance instead of by rendering: it keeps the render and back target
 * arrays it is given without drawing into them, and returns no output texture. ComputeCollisions
 * adds to each frame's energy the character's balance violation of that frame's pose against the
 * current frame's, measured from the first camera's position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class CharacterFrameSource : EnergyFunctionBase
{
    private CharacterModel model;
    private Character3D character;
    private Texture2D[] renderTargets;
    private Texture2D[] backTargets;

    public CharacterFrameSource(CharacterModel model)
    {
        this.model = model;
        this.character = model.Character3D;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return this.renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] value)
    {
        this.renderTargets = value;
    }

    public override Texture2D[] GetBackTargets()
    {
        return this.backTargets;
    }

    public override void SetBackTargets(Texture2D[] value)
    {
        this.backTargets = value;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] energies)
    {
        // Energies are added to, not overwritten, so energies must be at least as long as frames
        // and hold each frame's running total; Discard then runs on the whole array.
        for (int i = 0; i < frames.Length; i++)
        {
            energies[i] += this.ComputeBalanceViolation(frames[i].matrixCache, this.GetCurrentFrame().matrixCache);
        }

        EnergyFunctionBase.Discard(energies);
    }

    private double ComputeBalanceViolation(Matrix[] pose, Matrix[] referencePose)
    {
        return this.character.ComputeBalanceViolation(pose, referencePose, this.model.Cameras[0].Position);
    }
}
