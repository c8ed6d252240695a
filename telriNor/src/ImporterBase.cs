/*
 * Holds what an importer produces: a character, an array of poses, a frame interval and a list of
 * bones. Concrete subclasses fill these in from LoadFromStream through the protected setters, and
 * callers read them through the public getters. LoadFromFile opens a path read-only and passes the
 * stream to the subclass. Static helpers parse numbers in the invariant culture and load textures,
 * falling back to a 1x1 gray texture when an image is missing or its extension is not listed.
 * RaiseRefreshIfDue lets long loads call RefreshAction once more than 0.1 s has passed since the
 * last refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using telriNor.CharacterAnimation;

/// <summary>
/// Base class for importers of characters and motions.
/// </summary>
public abstract class ImporterBase
{
    /// <summary>
    /// Optional callback invoked by RaiseRefreshIfDue; while it is null no refresh happens.
    /// </summary>
    public Action RefreshAction;

    public ImporterBase()
    {
        // 333,333 ticks is 33.3333 ms; this default stays until a subclass calls SetFrameInterval.
        this.SetFrameInterval(TimeSpan.FromTicks(333333));

        // Started here so the first RaiseRefreshIfDue measures time since construction.
        this._progressTimer = new System.Diagnostics.Stopwatch();
        this._progressTimer.Start();
    }

    System.Diagnostics.Stopwatch _progressTimer;

    private Character3D _character;

    private Pose3D[] _motion;

    private TimeSpan _motionInterval;

    private List<Bone> _tracks;

    public Character3D GetCharacter()
    {
        return this._character;
    }

    protected void SetCharacter(Character3D character)
    {
        this._character = character;
    }

    public Pose3D[] GetPoses()
    {
        return this._motion;
    }

    protected void SetPoses(Pose3D[] motion)
    {
        this._motion = motion;
    }

    public TimeSpan GetFrameInterval()
    {
        return this._motionInterval;
    }

    protected void SetFrameInterval(TimeSpan motionInterval)
    {
        this._motionInterval = motionInterval;
    }

    public List<Bone> GetTracks()
    {
        return this._tracks;
    }

    protected void SetTracks(List<Bone> tracks)
    {
        this._tracks = tracks;
    }

    public abstract BoneMapping CreateBoneMapping(Character3D character);
    public abstract void LoadFromStream(Stream stream, Microsoft.Xna.Framework.Graphics.GraphicsDevice device);

    /// <summary>
    /// FileMode.Open makes a missing path throw FileNotFoundException before LoadFromStream runs;
    /// the stream is handed over as opened.
    /// </summary>
    public virtual void LoadFromFile(string xmlPathName, Microsoft.Xna.Framework.Graphics.GraphicsDevice device)
    {
        var str = new FileStream(xmlPathName, FileMode.Open, FileAccess.Read);
        LoadFromStream(str, device);
    }

    protected void RaiseRefreshIfDue()
    {
        // The timer is reset only when a handler actually ran, so with RefreshAction null the
        // check stays true and a handler attached later fires on its next call.
        if (this._progressTimer.Elapsed.TotalSeconds > 0.1)
        {
            if (this.RefreshAction != null)
            {
                this.RefreshAction();

                this._progressTimer.Reset();
                this._progressTimer.Start();
            }
        }
    }

    /// <summary>
    /// Space, tab, carriage return and line feed.
    /// </summary>
    public static char[] Separators = new char[] { ' ', '\t', '\r', '\n' };

    public static float ParseFloat(string str)
    {
        // Invariant culture makes '.' the decimal point whatever the machine locale;
        // NumberStyles.Float accepts a sign, an exponent and surrounding whitespace but no
        // thousands separators, and bad text throws FormatException.
        return Single.Parse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
    }

    public static double ParseDouble(string str)
    {
        return Double.Parse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
    }

    public static Int32 ParseInt32(string str)
    {
        // NumberStyles.Integer rejects a decimal point, so "3.0" throws FormatException.
        return Int32.Parse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
    }

    public static TimeSpan ParseTimeSpan(string str)
    {
        double n = double.Parse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
        // Seconds to ticks at 10,000,000 per second, truncated toward zero: "1.5" gives 15,000,000
        // ticks and "0.00000005" gives 0.
        long t = (long)(n * 10000000);
        return TimeSpan.FromTicks(t);
    }

    protected bool HasBone(string a)
    {
        // Linear scan with exact, case-sensitive name equality; SetCharacter must have been called
        // first, since a null character throws here.
        for (int c = 0; c < this.GetCharacter().Bones.Count; c++)
        {
            if (this.GetCharacter().Bones[c].Name == a)
            {
                return true;
            }
        }

        return false;
    }

    public static List<string> BuildSupportedExtensions()
    {
        List<string> fileExts = new List<string>();

        fileExts.AddRange(Enum.GetNames(typeof(Microsoft.Xna.Framework.Graphics.ImageFileFormat)));

        for (int i = 0; i < fileExts.Count; i++)
        {
            // Each enum name becomes a lowercase extension with a leading dot, so a name Png would
            // become .png.
            fileExts[i] = "." + fileExts[i].ToLowerInvariant();
        }
        
        // Add additional custom formats supported.
        fileExts.Add(".jpeg");
        // Either JPEG extension may already be present from the enum names; a duplicate does not
        // change the Contains lookup in LoadTexture.
        fileExts.Add(".jpg");
        return fileExts;
    }

    /// <summary>
    /// Built per instance during construction.
    /// </summary>
    private List<string> ImageFileFormats = BuildSupportedExtensions();

    protected Microsoft.Xna.Framework.Graphics.Texture2D LoadTexture(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, string path)
    {
        // Sanity check.
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // A path with no extension never matches, because every entry starts with a dot, so it
        // falls back to the default texture just like an unsupported or missing file.
        bool supported = ImageFileFormats.Contains(ext);
        bool exists = System.IO.File.Exists(path);
        
        if (supported && exists)
        {
            // JPEG files bypass Texture2D.FromFile and are decoded through System.Drawing into a
            // 32-bit buffer that is copied into the texture.
            if (ext == ".jpeg" || ext == ".jpg")
            {
                return GetJpegTextureFromPath(device, path);
            }
            else
            {
                return Microsoft.Xna.Framework.Graphics.Texture2D.FromFile(device, path);
            }
        }

        return CreateDefaultTexture(device);
    }

    private Microsoft.Xna.Framework.Graphics.Texture2D GetJpegTextureFromPath(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, string path)
    {
        // Load from file.
        System.Drawing.Bitmap bmp = System.Drawing.Image.FromFile(path) as System.Drawing.Bitmap;
        // One mip level in Color format, 4 bytes per pixel, which matches the size of the byte
        // buffer below.
        Microsoft.Xna.Framework.Graphics.Texture2D texture = new Microsoft.Xna.Framework.Graphics.Texture2D(
            device, bmp.Width, bmp.Height, 1, Microsoft.Xna.Framework.Graphics.TextureUsage.None, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color);

        byte[] imageData = new byte[texture.Width * texture.Height * 4];
        System.Drawing.Imaging.BitmapData btmmap = bmp.LockBits(
            new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        // Copies width*height*4 bytes starting at Scan0 while the bitmap is still locked; only
        // after this copy is the bitmap unlocked and disposed.
        System.Runtime.InteropServices.Marshal.Copy(btmmap.Scan0, imageData, 0, imageData.Length);
        bmp.UnlockBits(btmmap);
        bmp.Dispose();

        texture.SetData(imageData);
        return texture;
    }

    protected Microsoft.Xna.Framework.Graphics.Texture2D CreateDefaultTexture(Microsoft.Xna.Framework.Graphics.GraphicsDevice device)
    {
        Microsoft.Xna.Framework.Graphics.Color colour = Microsoft.Xna.Framework.Graphics.Color.Gray;
        // The fallback used by LoadTexture: a 1x1 gray texture.
        return CreateSolidTexture(device, colour.ToVector4());
    }
    
    /// <summary>
    /// Texture2D from specified colour.
    /// </summary>
    protected Microsoft.Xna.Framework.Graphics.Texture2D CreateSolidTexture(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, Microsoft.Xna.Framework.Vector4 colour)
    {
        // A 1x1 texture with one mip level; the Vector4 channels are 0..1 floats packed into a
        // single Color.
        Microsoft.Xna.Framework.Graphics.Texture2D texture = new Microsoft.Xna.Framework.Graphics.Texture2D(device, 1, 1, 1, Microsoft.Xna.Framework.Graphics.TextureUsage.None, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color);
        Microsoft.Xna.Framework.Graphics.Color[] colors = new Microsoft.Xna.Framework.Graphics.Color[1];
        colors[0] = new Microsoft.Xna.Framework.Graphics.Color(colour);
        texture.SetData(colors);
        return texture;
    }
}
