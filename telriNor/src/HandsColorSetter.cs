/// <summary>
/// Applies an optimized color as the hands color of an actor appearance.
/// </summary>
public sealed class HandsColorSetter : ColorPoseOptimizer
{
	/// <summary>
	/// Applies the color to the appearance.
	/// </summary>
	/// 
	/// <param name="color">The color.</param>
	/// <param name="appearance">The appearance to change.</param>
	protected override void ApplyColorAppearance(Microsoft.Xna.Framework.Graphics.Color color, telriNor.CharacterAnimation.ActorAppearance appearance)
	{
		// Only the hands colour is replaced. Every other part of the appearance is left as it was.
		appearance.HandsColor = color;
	}
}
