/*
 * Base for single-pass GPU effects that draw a screen quad into their own render target. The
 * constructor creates a quad renderer and a target of the given size and clears the target. When a
 * path is given, it also loads a cloned effect through the static ContentSource and sets the
 * effect's size parameter. The Process methods bind the target, draw with the effect, switch
 * drawing back to the default target and return the target's texture. Dispose releases the target
 * and the effect.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

public class PostProcessEffect : IDisposable
{
    protected GraphicsDevice device;
    protected Effect effect;
    protected Rectangle bounds;
    protected QuadRenderer sampler;
    protected RenderTarget2D target;
    protected EffectParameter sizeParameter;
    /// <summary>
    /// Must be set before LoadEffect, LoadTexture or any constructor call with an effect path,
    /// since all of these read it.
    /// </summary>
    public static ContentManager ContentSource;
    private bool m_isDisposed;

    protected PostProcessEffect(GraphicsDevice graphicsDevice, string effectPath, SurfaceFormat format, int width, int height)
    {
        device = graphicsDevice;
        bounds = new Rectangle(0, 0, width, height);

        sampler = new QuadRenderer(graphicsDevice, width, height, 1);

        // PreserveContents keeps the target's pixels when other targets are bound, so results stay
        // readable between passes.
        target = new RenderTarget2D(graphicsDevice, bounds.Width, bounds.Height, 1,
            format, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);

        BindTarget();

        // The target starts as transparent black until a pass draws into it.
        graphicsDevice.Clear(ClearOptions.Target, Color.TransparentBlack, 1.0f, 0);
        RestoreTarget();

        if (effectPath != null)
        {
            effect = LoadEffect(graphicsDevice, effectPath);

            sizeParameter = effect.Parameters[StringLookup.LoadString(-1634237809)];

            if (sizeParameter != null)
            {
                // The size parameter gets the size of one texel. Example: a width of 640 gives
                // 1/640 = 0.0015625.
                sizeParameter.SetValue(new Vector2(1.0f/width, 1.0f/height));
            }
        }
    }

    public RenderTarget2D GetTarget()
    {
        return target;
    }

    public Effect GetEffect()
    {
        return effect;
    }

    public int GetWidth()
    {
        return target.Width;
    }

    public int GetHeight()
    {
        return target.Height;
    }

    public static float ToNormalized(int index, int size)
    {
        // Returns the normalized coordinate of a pixel's centre. Example: index 0 of 4 gives
        // 0.125, and index 3 gives 0.875.
        return (index + 0.5f) / size;
    }

    protected Texture2D ProcessSource(TextureSurface source)
    {
        BindTarget();

        sampler.DrawWithEffect(effect);
        RestoreTarget();

        return target.GetTexture();
    }

    protected Texture2D ProcessSourceRegion(TextureSurface image, Rectangle sourceRect, Rectangle drawRect)
    {
        BindTarget();

        sampler.DrawRegionWithEffect(effect, image.GetWidth(), image.GetHeight(), sourceRect, drawRect);
        RestoreTarget();

        return target.GetTexture();
    }

    protected Texture2D ProcessRegion(int textureWidth, int textureHeight, Rectangle sourceRect, Rectangle drawRect)
    {
        BindTarget();

        sampler.DrawRegionWithEffect(effect, textureWidth, textureHeight, sourceRect, drawRect);
        RestoreTarget();

        return target.GetTexture();
    }

    public void Clear(Color color)
    {
        BindTarget();
        device.Clear(ClearOptions.Target, color, 1.0f, 0);
        RestoreTarget();
    }

    public virtual void Reset()
    {
        Clear(Color.TransparentBlack);
    }

    protected virtual void RestoreTarget()
    {
        // Setting slot 0 to null sends drawing back to the device's back buffer.
        device.SetRenderTarget(0, null);
    }

    protected virtual void BindTarget()
    {
        ActivateTarget(target);
    }

    protected virtual void ActivateTarget(RenderTarget2D renderTarget)
    {
        // The depth buffer is detached and depth testing disabled before switching, and the
        // viewport is then made to cover the whole new target.
        device.DepthStencilBuffer = null;
        device.RenderState.DepthBufferEnable = false;

        device.SetRenderTarget(0, renderTarget);

        Viewport view = device.Viewport;
        view.X = 0;
        view.Y = 0;
        view.Width = renderTarget.Width;
        view.Height = renderTarget.Height;
        device.Viewport = view;
    }

    protected void ProcessToTarget(TextureSurface textureEffect, RenderTarget2D renderTarget, Rectangle sourceRect, Rectangle destRect)
    {
        ActivateTarget(renderTarget);
        sampler.DrawRegionWithEffect(effect, textureEffect.GetWidth(), textureEffect.GetHeight(), sourceRect, destRect);
        RestoreTarget();
    }

    public static void CopyMatrixRows(Matrix matrix, Vector4[] rows, int startIndex)
    {
        // Writes the four matrix rows into consecutive entries from startIndex on, so rows needs
        // at least startIndex + 4 entries.
        rows[startIndex++] = new Vector4(matrix.M11, matrix.M12, matrix.M13, matrix.M14);
        rows[startIndex++] = new Vector4(matrix.M21, matrix.M22, matrix.M23, matrix.M24);
        rows[startIndex++] = new Vector4(matrix.M31, matrix.M32, matrix.M33, matrix.M34);
        rows[startIndex++] = new Vector4(matrix.M41, matrix.M42, matrix.M43, matrix.M44);
    }

    public static void BindEffectParameters(Effect effectToBind)
    {
        // The effect is both the object filled and the value source, for Effect subclasses that
        // declare parameter or technique fields.
        BindFields(effectToBind, effectToBind);
    }

    static public void BindFields(object effectObjectToFill, Effect effectProvidingValues)
    {
        // Scans the runtime type's instance fields, public or not. Each field of type
        // EffectParameter or EffectTechnique receives the effect's parameter or technique with the
        // same name as the field; other fields are left untouched.
        System.Reflection.FieldInfo[] fields = effectObjectToFill.GetType().GetFields(
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public);

        foreach (System.Reflection.FieldInfo fieldInfo in fields)
        {
            if (fieldInfo.FieldType == typeof(EffectParameter))
            {
                EffectParameter parameter = effectProvidingValues.Parameters[fieldInfo.Name];
                fieldInfo.SetValue(effectObjectToFill, parameter);
            }
            else if (fieldInfo.FieldType == typeof(EffectTechnique))
            {
                EffectTechnique technique = effectProvidingValues.Techniques[fieldInfo.Name];
                fieldInfo.SetValue(effectObjectToFill, technique);
            }
        }
    }

    public static Effect LoadEffect(GraphicsDevice graphicsDevice, string effectPath)
    {
        // The path is prefixed with a fixed lookup string. Clone gives the caller its own effect
        // on this device, so values set on it stay apart from the copy the content manager loaded.
        return ContentSource.Load<Effect>(StringLookup.LoadString(-1634235049) + effectPath).Clone(graphicsDevice);
    }

    public static Texture2D LoadTexture(GraphicsDevice graphicsDevice, string texturePath)
    {
        return ContentSource.Load<Texture2D>(StringLookup.LoadString(-1634235049) + texturePath);
    }

    #region IDisposable Members

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool itsSafeToAlsoFreeManagedObjects)
    {
        // A repeated call does nothing. Dispose(false) only marks the object disposed.
        if (!m_isDisposed)
        {
            if (itsSafeToAlsoFreeManagedObjects)
            {
                // Dispose managed resources.

                target.Dispose();
                if (null != effect)
                {
                    effect.Dispose();
                }
            }
        }
        m_isDisposed = true;
    }

    #endregion
}
