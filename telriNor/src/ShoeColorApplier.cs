/*
 * Gives the colour optimiser its hook: the colour it is handed becomes the appearance's shoe
 * colour.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class ShoeColorApplier : ColorPoseOptimizer
{
	protected override void ApplyColorAppearance(Color color, ActorAppearance appearance)
	{
		appearance.ShoesColor = color;
	}
}
