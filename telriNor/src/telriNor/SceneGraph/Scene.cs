using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Content;
using System.ComponentModel;
using telriNor.Optics;

namespace telriNor.SceneGraph
{
    /// <summary>
    /// The Scene class encapsulates a 3D scene of objects.
    /// Each Scene object supplies its own default GraphicsDevice, Camera, and Light
    /// as well as contenet management of shared models and meshes.
    /// </summary>
    public partial class Scene: INotifyPropertyChanged
    {
        /// <summary>
        /// The service provider passed as an argument to Init.
        /// </summary>
        public System.IServiceProvider Services;
        /// <summary>
        /// The default ContentManager for this scene.
        /// Every Scene is created with its own ContentManager
        /// so textures, models, and other contents in the scene can be accessed from other objects in the scene
        /// through scene.Content property.
        /// </summary>
        protected ContentManager ContentManager;
        /// <summary>
        /// The RenderTarget for HitTesting
        /// </summary>
        protected RenderTarget2D HitTestTarget = null;
        /// <summary>
        /// The depth-stencil buffer for scene rendering
        /// </summary>
        public DepthStencilBuffer DepthStencilBuffer;
        /// <summary>
        /// The depth-stencil buffer for custom render target texture
        /// </summary>
        DepthStencilBuffer textureDepthStencilBuffer;
        /// <summary>
        /// The view matrix of the default camera of the scene.
        /// </summary>
        public Matrix View;
        /// <summary>
        /// The projection matrix of the default camera of the scene.
        /// </summary>
        public Matrix Projection;
        /// <summary>
        /// The viewport of the default camera of the scene.
        /// Usually the height and the widh are the resolution specified in the GraphicsDevice.
        /// </summary>
        public Viewport DefaultViewport;
        /// <summary>
        /// The texture containing HitTestTarget
        /// </summary>
        Texture2D hitTestTexture = null;
        /// <summary>
        /// The internal list of objects managed by this scene.
        /// </summary>
        protected System.Collections.Generic.List<SceneComponent> SceneObjects = new List<SceneComponent>();
        /// <summary>
        /// The internal list of objects that can be hit-tested. 
        /// </summary>
        List<SceneComponent> hitTestableNodes = new List<SceneComponent>();
        /// <summary>
        /// The default constructor.
        /// </summary>
        public Scene() {
        }
        /// <summary>
        /// The number of nodes in the scene.
        /// </summary>
        public int Count {
            get {
                return this.SceneObjects.Count;
            }
        }
        
        private telriNor.Optics.Camera _camera;
    /// <summary>
    /// These statics are read only when a camera or light is created. Changing them later does not
    /// move existing cameras or lights.
    /// </summary>
    public static Vector3 DefaultCameraPosition = new Vector3(0, 1.5f, 3.5f);
    public static Vector3 DefaultCameraTarget = new Vector3(0, 1, 0);
    public static float DefaultCameraFOVInDegrees = 75f;
/// <summary>
    /// The camera configuration in the scene.
    /// </summary>
    public telriNor.Optics.Camera DefaultCamera {
            get
            {
                return _camera;
            }
            set
            {
                _camera = value;
            }
        }
                private BasicEffect _defaultEffect;
/// <summary>
    /// The default BasicEffect shared by all the objects unless custom effect is specified.
    /// </summary>
            public BasicEffect DefaultEffect
        {
            get { return _defaultEffect; }
            private set {
                _defaultEffect = value; 
            }
        }
        private SpriteBatch _spriteBatch;
/// <summary>
        /// The sprite batch object for rendering the 2D layer on top of the 3D scene
        /// </summary>
        public SpriteBatch SpriteBatch
        {
            get {
                return _spriteBatch;
            }
            private set
            {
                _spriteBatch = value;
            }
        }
        private GraphicsDevice _graphicsDevice;
/// <summary>
    /// The GraphicsDevice obtained from the services passed to Scene.Init method.
    /// </summary>
    public GraphicsDevice GraphicsDevice
    {
        get {
            return _graphicsDevice; 
        }
        private set {
            _graphicsDevice = value; 
            }
    }
        /// <summary>
        /// The ContentManager of the scene.
        /// Every Scene is created with its own ContentManager
        /// so textures, models, and other contents in the scene can be accessed from other objects in the scene
        /// through scene.Content property.
        /// </summary>
        public ContentManager Content { get { return ContentManager; } }
        private telriNor.Optics.Light _light;
        /// <summary>
        /// The light configuration of the scene.
        /// </summary>
        public telriNor.Optics.Light Light
        {
            get {
                return _light;
            }
            set
            {
                _light = value;
            }
        }
        /// <summary>
        /// Creates a simple light source placed above and behind the default camera position.
        /// </summary>
        /// <returns>A simple lightsource</returns>
        public static telriNor.Optics.Light CreateDefaultLight()
        {
            // With the default camera at (0, 1.5, 3.5), the light sits at (0, 2.5, 2.5).
            return new telriNor.Optics.Light() { Position = Scene.DefaultCameraPosition + new Vector3(0, 1.0f, -1.0f), AmbientLightIntencity = 0.5f };
        }
        //Creates one camera for the scene
        public static telriNor.Optics.Camera CreateDefaultCamera()
        {
            return new telriNor.Optics.Camera()
            {
                Position = Scene.DefaultCameraPosition,
                Target = Scene.DefaultCameraTarget,
                FieldOfView = Scene.DefaultCameraFOVInDegrees,
            };
        }
        /// <summary>
        /// Initialize the scene using the GPU device and the default Camera parameters. Has to be called before any other operations with the class.
        /// </summary>
        /// <param name="services">The services providing the graphics device on which a 3D scene is rendered.</param>
        public void Init(System.IServiceProvider services)
        {
            Services = services;
            // Each Scene gets its own ContentManager, but PostProcessEffect.ContentSource is
            // static, so the scene that called Init last supplies content to every
            // PostProcessEffect.
            this.ContentManager = new ArchiveContentManager(Services);
            PostProcessEffect.ContentSource = this.ContentManager;
            // The provider must hold an IGraphicsDeviceService entry.
            this.GraphicsDevice = ((IGraphicsDeviceService)Services.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
            // Keeps the device's own depth buffer so HitTest and ResetGraphicsDevice can restore
            // it after switching to the hit-test depth buffer.
            this.DepthStencilBuffer = this.GraphicsDevice.DepthStencilBuffer;
            //Set the ambient light source
            this.Light = CreateDefaultLight();
            this.DefaultCamera = new telriNor.Optics.Camera();
            // Resolution and camera parameters are all set before View and Projection are copied
            // below.
            this.DefaultCamera.ResolutionWidth = this.GraphicsDevice.Viewport.Width;
            this.DefaultCamera.ResolutionHeight = this.GraphicsDevice.Viewport.Height;
            this.DefaultCamera.Position = Scene.DefaultCameraPosition;
            this.DefaultCamera.Target = Scene.DefaultCameraTarget;
            this.DefaultCamera.FieldOfView = Scene.DefaultCameraFOVInDegrees;
            // Matrix is a value type, so View and Projection are snapshots. Later camera changes
            // do not update them.
            this.View = DefaultCamera.View;
            this.Projection = DefaultCamera.Projection;
            // Captured once here. HitTest, Project, Unproject and the repaint path all use this
            // viewport.
            DefaultViewport = this.GraphicsDevice.Viewport;
            this.DefaultEffect = new BasicEffect(this.GraphicsDevice, new EffectPool());

            this.SpriteBatch = new SpriteBatch(this.GraphicsDevice);
            // Called here as well as on DeviceReset, so the hit-test target exists before the
            // first reset.
            ResetGraphicsDevice();
            // Each call to Init adds another pair of handlers.
            this.GraphicsDevice.DeviceLost += new EventHandler(GraphicsDevice_DeviceLost);
            this.GraphicsDevice.DeviceReset += new EventHandler(GraphicsDevice_DeviceReset);
        }

        private void GraphicsDevice_DeviceReset(object sender, EventArgs e)
        {
            ResetGraphicsDevice();
        }
        /// <summary>
        /// The hit-test target and its depth buffer are sized to the current viewport, so both
        /// match each other and DefaultViewport. PreserveContents keeps the rendered ids after the
        /// target is unbound and read back.
        /// </summary>
        private void ResetGraphicsDevice()
        {
            //Set the custom depth-stencil buffer for the scene
            GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
            HitTestTarget = new RenderTarget2D(
                this.GraphicsDevice,
                GraphicsDevice.Viewport.Width,
                GraphicsDevice.Viewport.Height,
                1,
                SurfaceFormat.Color,
                MultiSampleType.None,
                0,
                RenderTargetUsage.PreserveContents);
            this.textureDepthStencilBuffer = new DepthStencilBuffer(
                GraphicsDevice,
                GraphicsDevice.Viewport.Width,
                GraphicsDevice.Viewport.Height,
                GraphicsDevice.DepthStencilBuffer.Format,
                MultiSampleType.None,
                0);
        }

        private void GraphicsDevice_DeviceLost(object sender, EventArgs e)
        {
            // Released on device loss and recreated in ResetGraphicsDevice when the device is
            // reset.
            this.HitTestTarget = null;
        }
        /// <summary>
        /// Load textures and models based on the ContentManager for this Scene object.
        /// </summary>
        public virtual void LoadContent()
        {
       
            // Runs after Init, because nodes receive the scene and may use its Content and
            // GraphicsDevice. Objects added after this call are not initialized by it.
            foreach (var node in SceneObjects)
            {
                node.Initialize(this);
            }
        }
        /// <summary>
        /// Insert the object in the scene queue at the given position. 
        /// </summary>
        /// <param name="index">The position in the scene for inserting this object. Objects with lower index are rendered first.</param>
        /// <param name="item">Object to add.</param>
        public void Insert(int index, SceneComponent item)
        {
            // List order is render order. An index below 0 or above Count throws
            // ArgumentOutOfRangeException.
            SceneObjects.Insert(index, item);
        }
        /// <summary>
        /// Insert the object in the scene queue.
        /// </summary>
        /// <param name="item">Object to add.</param>
        public void Add(SceneComponent item)
        {
            SceneObjects.Add(item);
        }
        /// <summary>
        /// Removes the object from the scene queue.
        /// </summary>
        /// <param name="item">Object to remove.</param>
        public void Remove(SceneComponent item)
        {
            // Removing an object that is not in the scene returns false and does nothing.
            SceneObjects.Remove(item);
        }

        /// <summary>
        /// Encode an int value to a RGB color value
        /// </summary>
        /// <param name="a">Input int value</param>
        private Color IntToColor(int a)
        {
            // Red is fixed at 128 so every id colour has nonzero red, which HitTest uses to tell
            // it from the black clear colour. Green holds a / 256 and blue holds a % 256, so a =
            // 300 gives G = 1 and B = 44. Only values 0 to 65535 round-trip through ColorToInt.
            Color color = new Color(128, (byte)(a / 256), (byte)(a % 256));
            return color;
        }
        /// <summary>
        /// Decode a RGB color to an int value
        /// </summary>
        /// <param name="color">Input Color value</param>
        private int ColorToInt(Color color)
        {
            // Inverse of IntToColor; red is ignored. G = 1 and B = 44 give 1 * 256 + 44 = 300.
            int a = color.G * 256 + color.B;
            return a;
        }
        /// <summary>
        /// Create a unique color for the given object to be identified during hit-testing.
        /// </summary>
        /// <param name="object">Object to be hit-tested</param>
        public Vector3 RegisterForHitTest(SceneComponent @object)
        {
            // The id is this object's index in hitTestableNodes. HitTest clears the list before
            // each pass, so ids restart at 0 and objects must register again during that pass.
            hitTestableNodes.Add(@object);
            int unique_color_id = hitTestableNodes.Count - 1;
            // ToVector3 scales each byte to 0..1, so the fixed red of 128 becomes about 0.5.
            return IntToColor(unique_color_id).ToVector3();
        }
    }
}
