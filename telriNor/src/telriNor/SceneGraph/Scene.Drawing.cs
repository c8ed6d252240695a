/*
 * Draws the scene, picks objects under a screen point, projects points, presents frames and raises
 * property-change events. HitTest renders every object into an offscreen target, where objects
 * registered through RegisterForHitTest carry a colour that encodes their index. It reads back the
 * pixel under the point and maps that colour to an object. Presenting first tries to reset a lost
 * device and draws only when the device is ready. LazyRepaintAndPresent shares a timestamp with
 * RepaintAndPresent to limit how often repaints run.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Content;
using System.ComponentModel;

namespace telriNor.SceneGraph
{
    public partial class Scene
    {
        /// <summary>
        /// Out of all the objects in the scene, returns the one that corresponds to the given screen point. 
        /// </summary>
        /// <param name="screen_point">2D coordinates of a point in the current viewport in pixels</param>
        /// <returns>3D object under the given 2D screen point or null</returns>
        public SceneComponent HitTest(Vector2 screen_point)
        {
            // Colour ids are indices into this list, so it restarts at zero on each pass and must
            // be refilled during the Update pass before the lookup below.
            hitTestableNodes.Clear();

            GraphicsDevice.RenderState.DepthBufferEnable = true;
            GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // The offscreen target gets its own depth buffer, which ResetGraphicsDevice sizes to
            // the viewport.
            GraphicsDevice.DepthStencilBuffer = textureDepthStencilBuffer;
            try
            {
                this.GraphicsDevice.SetRenderTarget(0, HitTestTarget);
                this.GraphicsDevice.Viewport = DefaultViewport;
                // Black marks the background: IntToColor always sets red to 128, so a red value of
                // zero means nothing was hit.
                this.GraphicsDevice.Clear(Color.Black);
                for (int i = 0; i < SceneObjects.Count; i++)
                {
                    SceneObjects[i].Update(this);
                }
                Color selectionColor = GetPixelColor(screen_point);
                SceneComponent selectedObject = null;

                if (selectionColor.R != 0)
                {
                    // For example, a pixel of (128, 1, 5) decodes to 1*256+5 = 261, the 262nd
                    // registered object.
                    int unique_color_id = ColorToInt(selectionColor);
                    selectedObject = hitTestableNodes[unique_color_id];

                    if (null != selectedObject && selectedObject.IsPickable())
                    {
                        this.GraphicsDevice.SetRenderTarget(0, HitTestTarget);
                        this.GraphicsDevice.Viewport = DefaultViewport; //excessive
                        this.GraphicsDevice.Clear(Color.Black);
                        // A second pass draws only the selected object, with a delegate that reads
                        // the same pixel again.
                        selectedObject.Render(this, () => GetPixelColor(screen_point));
                    }
                }
                return selectedObject;
            }
            finally
            {
                // Runs even if rendering throws, restoring the back buffer, the scene depth buffer
                // and the viewport.
                GraphicsDevice.SetRenderTarget(0, null);
                GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
                GraphicsDevice.Viewport = DefaultViewport;
            }
        }

        private Color GetPixelColor(Vector2 screen_point)
        {
            // Unbinding the target here lets GetTexture return what was just drawn into it.
            GraphicsDevice.SetRenderTarget(0, null);
            this.hitTestTexture = this.HitTestTarget.GetTexture();
            Color[] textureData = new Color[1];
            // The point's coordinates are cast to int, which truncates them, and then used as a
            // 1x1 source rectangle.
            Rectangle p = new Rectangle((int)screen_point.X, (int)screen_point.Y, 1, 1);
            this.hitTestTexture.GetData<Color>(0, p, textureData, 0, 1);
            return textureData[0];
        }
        /// <summary>
        /// Draw all the objects in current state.
        /// </summary>
        public virtual void Draw()
        {
            this.GraphicsDevice.Clear(Color.CornflowerBlue);
            foreach (var node in SceneObjects)
                node.Draw(this);
        }

        /// <summary>
        /// Projects a 3D point from the scene space to the device space
        /// </summary>
        public Vector3 Project(Vector3 v)
        {
            // The world matrix is the identity, so v is taken in scene space under the current
            // View and Projection fields.
            return DefaultViewport.Project(v, this.Projection, this.View, Matrix.Identity);
        }
        /// <summary>
        /// Unprojects a 3D device space point to the scene space
        /// </summary>
        public Vector3 Unproject(Vector3 v)
        {
            return DefaultViewport.Unproject(v, this.Projection, this.View, Matrix.Identity);
        }

        public void Present()
        {
            // A device that can be reset is reset first, and its status is checked again before
            // presenting.
            if (GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.NotReset)
            {
                GraphicsDevice.Reset(GraphicsDevice.PresentationParameters);
            }
            if (this.GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.Normal)
            {
                // The whole current viewport, anchored at the origin, is presented.
                Rectangle r = new Rectangle(
                    0,
                    0,
                    GraphicsDevice.Viewport.Width,
                    GraphicsDevice.Viewport.Height
                    );
                this.GraphicsDevice.Present(r, null, IntPtr.Zero);
            }
        }

        public void RepaintAndPresent()
        {
            if (GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.NotReset)
            {
                GraphicsDevice.Reset(GraphicsDevice.PresentationParameters);
            }
            if (this.GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.Normal)
            {
                this.GraphicsDevice.SetRenderTarget(0, null);
                this.GraphicsDevice.Viewport = DefaultViewport;
                Draw();
                Present();
            }
            // The timestamp is updated even when the device was not ready, so the throttle counts
            // from the last attempt.
            past = DateTime.Now;
        }
        DateTime past = System.DateTime.Now;
        public void LazyRepaintAndPresent()
        {
            // Calls 50 ms apart are skipped, and the first call more than 100 ms after the last
            // attempt repaints.
            if ((DateTime.Now - past).TotalSeconds > 0.1)
            {
                RepaintAndPresent();
            }
        }
        public virtual void OnCameraChanged()
        {
            NotifyPropertyChanged("DefaultCamera");
        }
        public void OnLightChanged()
        {
            NotifyPropertyChanged("Light");
        }

        /// <summary>
        /// All objects that subscribe to this event will be notified when changes are made to the scene properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
