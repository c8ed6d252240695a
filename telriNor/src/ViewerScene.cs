/*
 * Loads a character view with its skin hidden and a ground model drawn at alpha 0.5, then clears
 * to cornflower blue before the scene draws its children each frame.
 */
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Scene that shows the character without skin above a half transparent ground.
/// </summary>
public sealed class ViewerScene : telriNor.SceneGraph.Scene
{
    public override void LoadContent()
    {
        base.LoadContent();
        Model characterModel = ContentManager.Load<Model>(StringLookup.LoadString(-1634253320));
        CharacterView view = new CharacterView(characterModel);
        Add(view);
        view.showSkin = false;

        // The ground uses the same content key that CenterOfMassMarker loads for its foot disc.
        ColoredModel ground = new ColoredModel(ContentManager.Load<Model>(StringLookup.LoadString(-1634223680)));
        ground.SetAlpha(0.5f);
        Add(ground);
    }

    public override void Draw()
    {
        GraphicsDevice.Clear(Color.CornflowerBlue);
        base.Draw();
    }
}
