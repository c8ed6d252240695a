/*
 * Moves pixel data between XNA textures and WPF bitmaps and copies textures on the device. A
 * texture becomes a BitmapSource through one of three paths. Vector4 and HalfVector4 textures are
 * converted per pixel into premultiplied BGRA bytes. Every other format is read as raw 4-byte
 * pixels. A BitmapSource becomes a Color texture. UnbindAllTextures clears the device's sampler
 * slots before the raw readbacks.
 */
namespace telriNor.XnaIntegration
{
  using System;
  using System.Windows.Data;
  using System.Windows.Interop;
  using System.Windows.Media.Imaging;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;

  [ValueConversion(typeof(Texture2D), typeof(BitmapSource))]
  public class XnaBitmapConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // A null source yields a null bitmap rather than an exception.
      if (value != null)
      {
        var tex = (Texture2D) value;
        return Convert(tex);
      }

      return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Conversion back is not supported, and binding always receives null.
      return null;
    }

    public static BitmapSource Convert(Texture2D t)
    {
      if (t.Format == SurfaceFormat.Vector4)
      {
        // Float textures are read as whole pixels, so only the first mip level is converted.
        var bitmap = new Vector4[t.Width * t.Height];
        t.GetData(bitmap);

        var bitmap2 = new byte[t.Width * t.Height * 4];

        for (int i = 0; i < bitmap.Length; i++)
        {
          // X, Y, Z map to the red, green and blue bytes in BGRA order. Each channel is scaled by
          // 255 and truncated without clamping, so 0.5 becomes 127; inputs are assumed to lie in
          // 0..1.
          bitmap2[i * 4 + 0] = (byte)(bitmap[i].Z * 255);
          bitmap2[i * 4 + 1] = (byte)(bitmap[i].Y * 255);
          bitmap2[i * 4 + 2] = (byte)(bitmap[i].X * 255);
          bitmap2[i * 4 + 3] = (byte)(bitmap[i].W * 255);
        }

        // Bytes are labelled as premultiplied BGRA at 96 dpi with a row stride of width times 4,
        // e.g. 256 pixels give 1024 bytes per row.
        var output = BitmapSource.Create(t.Width, t.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, BitmapPalettes.WebPalette, bitmap2, t.Width * 4);

        return output;
      }

      // Half-precision pixels are widened to Vector4 and then packed like the float path.
      if (t.Format == SurfaceFormat.HalfVector4)
      {
        var bitmap0 = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4[t.Width * t.Height];
        t.GetData(bitmap0);

        var bitmap2 = new byte[t.Width * t.Height * 4];

        for (int i = 0; i < bitmap0.Length; i++)
        {
          var bitmap = bitmap0[i].ToVector4();

          bitmap2[i * 4 + 0] = (byte)(bitmap.Z * 255);
          bitmap2[i * 4 + 1] = (byte)(bitmap.Y * 255);
          bitmap2[i * 4 + 2] = (byte)(bitmap.X * 255);
          bitmap2[i * 4 + 3] = (byte)(bitmap.W * 255);
        }

        var output = BitmapSource.Create(t.Width, t.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, BitmapPalettes.WebPalette, bitmap2, t.Width * 4);

        return output;
      }

      // Any other format is copied byte for byte and labelled Bgra32, which assumes 4 bytes per
      // pixel in BGRA order.
      var bitmap3 = new byte[t.Width * t.Height * 4];
      UnbindAllTextures(t.GraphicsDevice);
      t.GetData(bitmap3);

      var output2 = BitmapSource.Create(t.Width, t.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, BitmapPalettes.WebPalette, bitmap3, t.Width * 4);

      return output2;
    }

    public static Texture2D Convert(BitmapSource bmp, GraphicsDevice device)
    {
      // The bitmap is copied as 4 bytes per pixel, with rounded-up dimensions, into a new
      // single-level Color texture.
      int stride = (int)Math.Ceiling(bmp.Width) * 4;
      var bytes = new byte[stride*(int)Math.Ceiling(bmp.Height)];
      bmp.CopyPixels(bytes, stride, 0);

      var tex = new Texture2D(device, (int)Math.Ceiling(bmp.Width), (int)Math.Ceiling(bmp.Height), 1, TextureUsage.None, SurfaceFormat.Color);
      tex.SetData(bytes);
      return tex;
    }

    public static Texture2D Copy(Texture2D t, Rectangle region)
    {
      // Workaround for D3D error on Texture2D.GetData.  "You cannot resolve multisameple data directly to system memory."
      UnbindAllTextures(t.GraphicsDevice);

      // Pull original data out of the texture.
      var bitmap = new Color[region.Width * region.Height];
      t.GetData(0, region, bitmap, 0, bitmap.Length);

      // The result is a new single-level Color texture owned by the caller.
      var tex = new Texture2D(t.GraphicsDevice, region.Width, region.Height, 1, TextureUsage.None, SurfaceFormat.Color);
      tex.SetData(bitmap);
      return tex;
    }

    public static Texture2D Copy(Texture2D t)
    {
      // Copies the whole texture by using a region that covers its full size.
      return Copy(t, new Rectangle(0, 0, t.Width, t.Height));
    }

    public static void UnbindAllTextures(GraphicsDevice device)
    {
      // Clears all 16 pixel-shader sampler slots and then the 4 vertex texture slots.
      for (int i = 0; i < 16; i++)
      {
        device.Textures[i] = null;
      }

      for (int i = 0; i < 4; i++)
      {
        device.VertexTextures[i] = null;
      }
    }
  }
}
