/*
 * Post-process pass that splits its output into tiles one pixel wide and as tall as the render
 * target, and builds one quad per tile in the constructor. On each render it clears the target and
 * draws every quad with additive blending. The shader receives the source texture, an optional
 * second texture and an optional integer parameter. Rendering only replays the prebuilt buffers,
 * so any layout change must happen in the constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

public sealed class TiledRenderPass : PostProcessEffect {
  private int tileHeight;
  private int textureWidth;
  private int textureHeight;

  private EffectParameter textureParameter;
  private EffectParameter secondTextureParameter;

  private int tilesX;
  private int tilesY;

  private EffectParameter extraParameter;

  /// <summary>
  /// The base is given width 1 and the full texture height, so the target is a one-pixel-wide
  /// column.
  /// </summary>
  public TiledRenderPass(GraphicsDevice device, string main_technique, SurfaceFormat surface_format, int texture_width, int texture_height) : base(device, main_technique, surface_format, 1, texture_height) {
    this.tileHeight = target.Height;
    textureWidth = texture_width;
    this.textureHeight = texture_height;

    // Texel size; for example, a 640x480 texture gives (1/640, 1/480).
    if (sizeParameter != null) sizeParameter.SetValue(new Vector2(1f / texture_width, 1f / texture_height));

    this.textureParameter = effect.Parameters["tex"];
    this.secondTextureParameter = effect.Parameters["tex2"];
    this.extraParameter = this.effect.Parameters["cannyColor"];
    if (this.extraParameter != null) this.extraParameter.SetValue(texture_width);

    // With a tile size of 1, tilesX equals texture_width. tilesY is texture_height divided by the
    // target height, rounded up.
    this.tilesX = (int)Math.Ceiling((double)texture_width / (double)GetTileSize());
    this.tilesY = (int)Math.Ceiling((double)texture_height / (double)this.tileHeight);

    sampler = new QuadRenderer(device, target.Width, target.Height, this.tilesX * this.tilesY);

    Rectangle source_rect = new Rectangle(0, 0, 0, 0);
    Rectangle target_rect = new Rectangle(0, 0, 0, 0);

    int quadIndex = 0;
    Rectangle bounds = new Rectangle(0, 0, texture_width, texture_height);
    bounds.X = 0;
    bounds.Y = 0;
    source_rect.Y = 0;

    // Each tile's target rectangle starts at column i and is clipped to the texture's right and
    // bottom edges. Y is reset to 0 for every row index j.
    for (int i = 0; i < this.tilesX; i++) {
      target_rect.X = GetTileSize() * i;
      target_rect.Width = GetTileSize();
      if (target_rect.Right > bounds.Right) {
        target_rect.Width = bounds.Right - target_rect.X;
      }

      for (int j = 0; j < this.tilesY; j++) {
        target_rect.Y = 0;
        target_rect.Height = this.tileHeight;
        if (target_rect.Bottom > bounds.Bottom) {
          target_rect.Height = bounds.Bottom - target_rect.Y;
        }

        // The source rectangle stays at origin (0,0) and only copies the target's size.
        source_rect.Width = target_rect.Width;
        source_rect.Height = target_rect.Height;

        sampler.BuildQuad(texture_width, texture_height, source_rect, target_rect, quadIndex);
        quadIndex++;
      }
    }
    sampler.CreateBuffers();
  }

  public int GetTileSize() {
    return 1;
  }

  public RenderTarget2D Render(TextureSurface a) {
    return RenderWithTextures(a, null, 1);
  }

  public RenderTarget2D RenderWithTextures(TextureSurface a, TextureSurface b, int c) {
    base.BindTarget();
    // The clear is needed because quads are summed additively; without it, results from the
    // previous call would accumulate.
    this.device.Clear(ClearOptions.Target, Color.TransparentBlack, 1f, 0);

    this.textureParameter.SetValue((Texture2D)a);
    if (this.secondTextureParameter != null) {
      this.secondTextureParameter.SetValue((Texture2D)b);
    }
    if (this.extraParameter != null) {
      this.extraParameter.SetValue(c);
    }
    this.effect.Begin(SaveStateMode.None);
    this.effect.CurrentTechnique.Passes[0].Begin();

    // One/One blending adds every quad's output onto the target, so overlapping quads sum.
    this.device.RenderState.AlphaBlendEnable = true;
    this.device.RenderState.AlphaBlendOperation = BlendFunction.Add;
    this.device.RenderState.SourceBlend = Blend.One;
    this.device.RenderState.DestinationBlend = Blend.One;

    this.sampler.DrawQuads(this.tilesX * this.tilesY);

    this.effect.CurrentTechnique.Passes[0].End();
    this.effect.End();

    // Only AlphaBlendEnable is reset here; the blend operation and factors stay set on the device
    // after this returns.
    this.device.RenderState.AlphaBlendEnable = false;

    return this.target;
  }
}
