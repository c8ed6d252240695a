/*
 * Wraps either a Texture2D or a RenderTarget2D in a single object field so callers can treat both
 * alike. Width, height and conversion to Texture2D check the runtime type, and a render target
 * gives up its texture through GetTexture.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class TextureSurface {
    private object mObject;

    public TextureSurface(Texture2D texture) {
        this.mObject = texture;
    }

    public TextureSurface(RenderTarget2D target) {
        this.mObject = target;
    }

    public int GetWidth() {
        // The render-target check comes first; anything else is read as a Texture2D.
        if (this.mObject is RenderTarget2D) {
            return (this.mObject as RenderTarget2D).Width;
        }
        else {
            return (this.mObject as Texture2D).Width;
        }
    }

    public int GetHeight() {
        if (this.mObject is RenderTarget2D) {
            return (this.mObject as RenderTarget2D).Height;
        }
        else {
            return (this.mObject as Texture2D).Height;
        }
    }

    public static implicit operator Texture2D(TextureSurface target) {
        // Every conversion operator here turns null into null.
        if (target == null) return null;
        if (target.mObject is RenderTarget2D) {
            RenderTarget2D asRenderTarget = target.mObject as RenderTarget2D;
            return asRenderTarget.GetTexture();
        }
        else {
            return target.mObject as Texture2D;
        }
    }

    public static implicit operator TextureSurface(Texture2D target) {
        if (target == null) return null;
        return new TextureSurface(target);
    }

    public static implicit operator TextureSurface(RenderTarget2D target) {
        if (target == null) return null;
        return new TextureSurface(target);
    }
}
