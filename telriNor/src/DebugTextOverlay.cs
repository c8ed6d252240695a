/*
 * Scene component that draws text over the scene: an optional top-left readout of DisplayValue as
 * a distance, and an optional OverlayText block anchored to the bottom-right corner. Initialize
 * must run before Draw, because both paths use the font it loads.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation;

public sealed class DebugTextOverlay : SceneComponent
{
  private SpriteFont spriteFont;
  public double DisplayValue;
  public string OverlayText;
  public bool ShowDebugInfo = true;

  public DebugTextOverlay()
  {
    base.Tint = Color.OrangeRed;
  }

  public override void Initialize(Scene scene)
  {
    this.spriteFont = scene.Content.Load<SpriteFont>("Fonts/Arial");
  }

  public override void Update(Scene scene)
  {
  }

  public override void Draw(Scene scene)
  {
    if (ShowDebugInfo)
    {
      // Two decimals are shown, e.g. 3.14159 becomes "3.14 mm".
      string text = string.Format("dist to near plane: {0:0.00} mm", DisplayValue);

      scene.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
      scene.SpriteBatch.DrawString(this.spriteFont, text, new Vector2(10, 10), Tint);
      scene.SpriteBatch.End();
    }

    if (OverlayText != null)
    {
      var viewport = scene.GraphicsDevice.Viewport;
      var textSize = this.spriteFont.MeasureString(OverlayText);
      // Right-aligns the text with a 10-pixel margin: on an 800x600 viewport, text measuring
      // 200x20 starts at (590, 570).
      var pos = new Vector2(viewport.Width - textSize.X - 10, viewport.Height - textSize.Y - 10);

      scene.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
      scene.SpriteBatch.DrawString(this.spriteFont, OverlayText, pos, Tint);
      scene.SpriteBatch.End();
    }
  }
}
