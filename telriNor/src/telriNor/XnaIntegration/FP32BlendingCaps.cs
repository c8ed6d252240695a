/*
 * Tests at construction whether the device blends Vector4 render targets, and caches the answer
 * for IsSupported. A 1x1 float texture with red 0.5 is drawn twice with additive sprite blending
 * into a target cleared to black. Support is recorded only if red reads back as exactly 1 (0 + 0.5
 * + 0.5). Any other result means blending was skipped or lost precision.
 */
namespace telriNor.XnaIntegration
{
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;

  /// <summary>
  /// Attempts to detect if the graphics device supports hardware blending of
  /// FP32 rendertargets.
  /// </summary>
  public class FP32BlendingCaps
  {
    bool supported;

    public FP32BlendingCaps(GraphicsDevice device)
    {
      var src = new Texture2D(device, 1, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
      var data = new Vector4[src.Width * src.Height];
      data[0] = new Vector4(0.5f, 0, 0, 1);
      src.SetData(data);

      // The depth-stencil buffer is detached for the test and put back at the end of the
      // constructor.
      var savedDepthBuffer = device.DepthStencilBuffer;
      device.DepthStencilBuffer = null;

      var dest = new RenderTarget2D(device, src.Width, src.Height, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
      device.SetRenderTarget(0, dest);
      // Clearing to black makes the red channel start at 0, so the expected sum is exactly 1.
      device.Clear(ClearOptions.Target, Color.Black, 1, 0);
      var spr = new SpriteBatch(device);
      spr.Begin(SpriteBlendMode.Additive, SpriteSortMode.Deferred, SaveStateMode.SaveState);
      spr.Draw(src, Vector2.Zero, Color.White);
      spr.Draw(src, Vector2.Zero, Color.White);
      spr.End();
      // The target is unbound before its texture is read back.
      device.SetRenderTarget(0, null);
      data[0] = Vector4.Zero;
      dest.GetTexture().GetData(data);

      if (data[0].X == 1)
      {
        // Blending is working as expected.
        supported = true;
      }
      else
      {
        supported = false;
      }

      dest.Dispose();
      src.Dispose();
      spr.Dispose();
      device.DepthStencilBuffer = savedDepthBuffer;
    }

    public bool IsSupported()
    {
      return supported;
    }
  }
}
