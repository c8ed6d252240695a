/*
 * Places the node at the selection's world translation only, discarding its rotation and scale,
 * and gives it a fixed size of 1.2 by 0.7.
 */
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using telriNor.SceneGraph;

sealed class SelectionPlacer : SceneNodeBase
{
	public SelectionPlacer(CharacterModel model) : base(model) { }

	protected override void ApplyPlacement()
	{
		Matrix selectionTransform = Context.Selection.GetAbsoluteTransform();
		SetTransform(Matrix.CreateTranslation(selectionTransform.Translation));
		SetSize(1.2f, 0.7f);
	}
}
