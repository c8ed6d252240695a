/*
 * Specializes the color pose optimizer so that each applied color value becomes the appearance's
 * hair color.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework.Graphics;

public sealed class HairColorAdjuster : ColorPoseOptimizer
{
    protected override void ApplyColorAppearance(Color value, ActorAppearance applear)
    {
        applear.HairColor = value;
    }
}
