/*
 * Color optimizer step that writes the chosen color into the appearance's arms color.
 */
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class ArmsColorSetter : ColorPoseOptimizer
{
    protected override void ApplyColorAppearance(Color color, ActorAppearance appearance)
    {
        appearance.ArmsColor = color;
    }
}
