/*
 * Locates the brightest pixel after a three-stage GPU chain. An edge pass combines the original
 * and gray textures, a summed-area stage accumulates that result, and a max-extraction pass
 * reduces it. ProcessPair runs the stages in order and keeps each intermediate texture, so
 * GetResultTexture returns null until ProcessPair or FindBrightSpot has run.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class BrightSpotLocator {
  private TextureBlendEffect2 edgeDirTexGen;
  private SummedAreaFilter maxTexGen;
  private EffectPass2 maxExtractor;

  private Texture2D texEdge;
  private Texture2D texMax;
  private Texture2D texMax2;

  public BrightSpotLocator(GraphicsDevice device, int width, int height) {
    this.edgeDirTexGen = new TextureBlendEffect2(device, "Canny.dcp", SurfaceFormat.Color, width, height);
    // The later stages take their size from the edge stage's output, so all three textures share
    // one resolution.
    this.maxTexGen = new SummedAreaFilter(device, SurfaceFormat.Vector4, edgeDirTexGen.GetWidth(), edgeDirTexGen.GetHeight());
    this.maxExtractor = new EffectPass2(device, "MaxXi.dcp", SurfaceFormat.Vector4, edgeDirTexGen.GetWidth(), edgeDirTexGen.GetHeight());
  }

  public Texture2D GetResultTexture() {
    return this.texMax2;
  }

  public Vector2 FindBrightSpot(Texture2D texOriginal, Texture2D texGray) {
    ProcessPair(texOriginal, texGray);

    return PositionOfMax(this.texMax2);
  }

  public void ProcessPair(Texture2D texOriginal, Texture2D texGray) {
    this.texEdge = this.edgeDirTexGen.ApplyTextures(texOriginal, texGray);
    this.texMax = this.maxTexGen.BuildSummedArea(this.texEdge);
    this.texMax2 = this.maxExtractor.Apply(this.texMax);
  }

  private Vector2 PositionOfMax(Texture2D tex) {
    Vector2 res = new Vector2(0, 0);
    // GetData needs an array of exactly Width*Height elements, and Vector4 matches the format
    // given to the last stage.
    Vector4[] texData = new Vector4[tex.Width * tex.Height];
    tex.GetData(texData);

    Vector4 maxValue = new Vector4(0, 0, 0, 0);
    const int border_offset = 0;

    for (int y = border_offset; y < tex.Height - border_offset; y++) {
      for (int x = border_offset; x < tex.Width - border_offset; x++) {
        int index = tex.Width * y + x;
        // Only the X channel is compared, and strictly, so ties keep the first pixel in row order.
        // If no X exceeds 0, the result stays (0,0).
        if (texData[index].X > maxValue.X) {
          maxValue = texData[index];
          res = new Vector2(x, y);
        }
      }
    }
    return res;
  }
}
