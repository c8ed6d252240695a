/*
 * A Texture2D that keeps a byte copy of its texels and writes it back on every DeviceReset of its
 * device. The first constructor copies an existing texture; it takes bytes per pixel from the
 * format and throws NotImplementedException for any format not listed. The second constructor
 * works out the format from the length of the data, uploads the data and then reads it back as the
 * kept copy. The reset handler is removed when the texture is disposed.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using telriNor.XnaIntegration;

/// <summary>
/// Texture that keeps a copy of its contents and restores it whenever the graphics device is reset.
/// </summary>
public sealed class RestorableTexture2D : Texture2D
{
    /// <summary>
    /// The copy is width × height × bytes per pixel, for the single mip level.
    /// </summary>
    byte[] m_scratchAreaForRetrieve;

    public RestorableTexture2D(Texture2D tex)
        : base(tex.GraphicsDevice, tex.Width, tex.Height, 1, tex.TextureUsage, tex.Format)
    {
        int bpp;
        switch (tex.Format)
        {
            case SurfaceFormat.Color:
            case SurfaceFormat.Bgr32:
            case SurfaceFormat.Single:
                bpp = 4;
                break;
            case SurfaceFormat.HalfVector4:
                bpp = 8;
                break;
            case SurfaceFormat.Vector4:
                bpp = 16;
                break;
            default:
                {
                    throw new NotImplementedException();
                }
        }
        
        // Textures are unbound before the copy so that reading and writing them is allowed.
        XnaBitmapConverter.UnbindAllTextures(GraphicsDevice);

        m_scratchAreaForRetrieve = new byte[tex.Width * tex.Height * bpp];
        tex.GetData(m_scratchAreaForRetrieve);
        // This same restore method is used to fill the new texture with the source's texels.
        NotifyContextReset();

        RestoreOnDeviceReset();
    }

    public RestorableTexture2D(GraphicsDevice graphicsDevice, int width, int height, byte[] data)
        : base(graphicsDevice, width, height, 1, TextureUsage.None, GetSurfaceFormat(width, height, data))
    {
        XnaBitmapConverter.UnbindAllTextures(GraphicsDevice);

        SetData(data);
        int bpp;
        if (this.Format == SurfaceFormat.Color)
        {
            bpp = 4;
        }
        else if (this.Format == SurfaceFormat.Vector4)
        {
            bpp = 16;
        }
        else
        {
            throw new NotImplementedException();
        }

        m_scratchAreaForRetrieve = new byte[width * height * bpp];
        GetData(m_scratchAreaForRetrieve);
        RestoreOnDeviceReset();
    }

    /// <summary>
    /// Copies the kept texels back after every device reset; the handler is removed when this
    /// texture is disposed.
    /// </summary>
    private void RestoreOnDeviceReset()
    {
        // The device is captured in a local so the Disposing handler unsubscribes from the same
        // device it subscribed to.
        GraphicsDevice device = GraphicsDevice;
        EventHandler onReset = delegate(object sender, EventArgs e)
        {
            NotifyContextReset();
        };
        device.DeviceReset += onReset;
        Disposing += delegate(object sender, EventArgs e)
        {
            device.DeviceReset -= onReset;
        };
    }

    /// <summary>
    /// For a 2×2 texture, 16 bytes gives Color and 64 bytes gives Vector4. Any other length throws.
    /// </summary>
    private static SurfaceFormat GetSurfaceFormat(int width, int height, byte[] data)
    {
        if (data.Length == width * height * 4)
        {
            return SurfaceFormat.Color;
        }
        if (data.Length == width * height * 16)
        {
            return SurfaceFormat.Vector4;
        }
        throw new NotImplementedException();
    }

    private void NotifyContextReset()
    {
        SetData(m_scratchAreaForRetrieve);
    }
}
