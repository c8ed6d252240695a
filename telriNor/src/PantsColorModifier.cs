using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using telriNor.CharacterAnimation;

/// <summary>
/// Only the pants color changes; all other appearance fields stay as they are.
/// </summary>
public sealed class PantsColorModifier : ColorPoseOptimizer
{
    /// <summary>
    /// Sets the color of the pants.
    /// </summary>
    /// <param name="pantsColor">Color of the pants.</param>
    /// <param name="appearance">The appearance.</param>
    protected override void ApplyColorAppearance(Color pantsColor, ActorAppearance appearance)
    {
        appearance.PantsColor = pantsColor;
    }
}
