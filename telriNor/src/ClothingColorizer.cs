using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class ClothingColorizer : ColorPoseOptimizer
{
	protected override void ApplyColorAppearance(Color color, ActorAppearance appearance)
	{
		appearance.ShirtColor = color;
		// Only long sleeves get the shirt colour on the arms. Otherwise ArmsColor is left
		// unchanged.
		if (appearance.ClothingModel == ClothingModel.LongSleeveShirt)
		{
			appearance.ArmsColor = color;
		}
	}
}
