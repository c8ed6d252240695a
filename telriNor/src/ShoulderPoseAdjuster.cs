/*
 * Extends the base initialization by adding the right shoulder and right forearm to the tracker,
 * each with its own argument triple.
 */
using telriNor.Optics;
using Microsoft.Xna.Framework;

internal sealed class ShoulderPoseAdjuster : ProjectOptimizerBase
{
	protected override void Initialize(CharacterModel model)
	{
		base.Initialize(model);
		Source.AddBone(model.Character3D.RShoulder, 1, 0, 0);
		Source.AddBone(model.Character3D.RForearm, 0, 1, 0);
	}
}
