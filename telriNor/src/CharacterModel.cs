/*
 * Shows a posed 3D character over per-camera video frames, keeps a list of cameras, and owns the
 * cost function that scores a pose against the frames. LoadContent creates and adds the overlays
 * and then builds the cost function. It also rebuilds the cost function on every graphics device
 * reset. ApplyProjectDescriptor rebuilds the camera list to a requested count, spreads the cameras
 * on an arc with ResetCameraPositions, and rebuilds the cost function again. Each Draw picks frame
 * textures by CurrentCameraIndex, configures the overlays, restores render state, draws every
 * scene object, and can then draw the frames of the other cameras. The frame arrays are indexed by
 * camera index, so any array that is set needs an entry for every camera that gets drawn.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;
using Camera = telriNor.Optics.Camera;
using telriNor.SceneGraph;
using telriNor.MotionCapture.ProjectDescriptors;
using telriNor.CharacterAnimation;
using velveMex;

/// <summary>
/// Many view toggles only forward their value to an overlay and then call RepaintAndPresent so the
/// change shows at once; the opacity and tracking-flag setters do not repaint.
/// </summary>
public sealed class CharacterModel : Scene
{
    /// <summary>
    /// Created in LoadContent, like the other overlay fields; properties that read an overlay fail
    /// until then.
    /// </summary>
    public GridAxesOverlay Ground;
    private CharacterView _character_visualizer;
    protected TextureOverlay depthVisualizer;
    protected DistortionRenderer backgroundVisualizer;
    /// <summary>
    /// Last requested video alpha; it reaches depthVisualizer only while ShowPoseMismatch is off,
    /// and is reapplied when that mode is turned off.
    /// </summary>
    private float _video_opacity;
    private bool _show_pose_mismatch;
    protected CameraMarkerOverlay cameraArrayView;
    private Character3D _target_character;
    private List<Camera> _cameras;
    /// <summary>
    /// True only for the middle notification in OnCameraChanged, while CamerasForBinding returns
    /// null.
    /// </summary>
    bool _internally_updating_cameras;
    bool _auto_detect_initial_camera;
    bool _hide_background;
    private EventHandler _setup_completed_handler;
    /// <summary>
    /// Per-camera data set through SetDepthToColorApproximations; Draw passes null when this is
    /// null or shorter than the current camera index.
    /// </summary>
    IDepthToColorApproximation[] _approximation_data_array;
    private CalibrationOverlay _kinect_3d_board_visualizer;
    /// <summary>
    /// Current frame per camera, indexed by camera index; Draw uses it as the mask for the skin and
    /// as the main video image.
    /// </summary>
    private Texture2D[] _primary_foreground;
    /// <summary>
    /// Per-camera frames that Draw shows when ShowBackground is on and uses as the skin texture.
    /// </summary>
    private RestorableTexture2D[] _primary_background;
    /// <summary>
    /// Frames from the second sensor, used only when the project descriptor reports RGB from the
    /// depth sensor.
    /// </summary>
    private Texture2D[] _secondary_foreground;
    private RestorableTexture2D[] _secondary_background;
    private MiniMapOverlay _thumbnails;
    private LightMarkerRenderer _lights;
    private DebugTextOverlay hud;
    private CharacterView _target_character_visualizer;
    private SpinnerOverlay progress_indicator;
    private int _current_camera_index;
    private SwitchableCostFunction _cost_function;
    bool _auto_adjust_fov;
    private ProjectDescriptor _project_descriptor;
    public readonly MarkerOverlay WorldNode = new MarkerOverlay();
    public readonly BoneTrailEffect TargetMarkers = new BoneTrailEffect();
    /// <summary>
    /// Gate for AutoDetectInitialCamera; while false, that property can only be false.
    /// </summary>
    bool _auto_detect_initial_camera_enabled = true;

    Color _viewport_background_color = Color.CornflowerBlue;

    /// <summary>
    /// Runs before LoadContent, so it sets only plain fields; the Dummy descriptor gives
    /// IsDepthVideo and Draw a descriptor before ApplyProjectDescriptor supplies the real one.
    /// </summary>
    public CharacterModel()
    {
        AutoDetectInitialCamera = true;
        AutoAdjustFOV = false;
        ProjectDescriptor = ProjectDescriptor.Dummy;
    }

    public CalibrationOverlay Kinect3DBoardVisualizer
    {
        get { return _kinect_3d_board_visualizer; }
        protected set { _kinect_3d_board_visualizer = value; }
    }

    /// <summary>
    /// Read through the visualizer, so it is available only after LoadContent has created
    /// Character3DVisualizer.
    /// </summary>
    public Character3D Character3D
    {
        get { return Character3DVisualizer.Character; }
    }

    public CharacterView Character3DVisualizer
    {
        get { return _character_visualizer; }
        protected set
        {
            _character_visualizer = value;
            // Two change notifications; the second name is raised again at the end of LoadContent.
            NotifyPropertyChanged(StringLookup.LoadString(-1634223860));
            NotifyPropertyChanged(StringLookup.LoadString(-1634217625));
        }
    }

    public Texture2D[] PrimaryForeground
    {
        get { return _primary_foreground; }
        set { _primary_foreground = value; }
    }

    public RestorableTexture2D[] PrimaryBackground
    {
        get { return _primary_background; }
        set { _primary_background = value; }
    }

    public Texture2D[] SecondaryForeground
    {
        get { return _secondary_foreground; }
        set { _secondary_foreground = value; }
    }

    public RestorableTexture2D[] SecondaryBackground
    {
        get { return _secondary_background; }
        set { _secondary_background = value; }
    }

    public float VideoOpacity
    {
        get { return _video_opacity; }
        set
        {
            // Setting the same value again does nothing, so no alpha is pushed needlessly.
            if (value != _video_opacity)
            {
                _video_opacity = value;
                // While pose mismatch is shown the overlay is held at alpha 1, so the new value is
                // only stored here.
                if (!ShowPoseMismatch)
                {
                    depthVisualizer.SetAlpha(value);
                }
            }
        }
    }

    /// <summary>
    /// Kept only on the background overlay, with no field of its own and no repaint.
    /// </summary>
    public float DepthOpacity
    {
        get { return backgroundVisualizer.GetAlpha(); }
        set { backgroundVisualizer.SetAlpha(value); }
    }

    public float SkinOpacity
    {
        get { return Character3DVisualizer.skinOpacity; }
        set
        {
            Character3DVisualizer.skinOpacity = value;
            // The target visualizer exists only after SetTargetCharacter; when it exists it
            // follows the same opacity, and SetTargetCharacter copies the value again when it
            // builds a new one.
            if (TargetCharacter3DVisualizer != null)
            {
                TargetCharacter3DVisualizer.skinOpacity = value;
            }
            RepaintAndPresent();
        }
    }

    public MiniMapOverlay Thumbnails
    {
        get { return _thumbnails; }
        protected set { _thumbnails = value; }
    }

    public bool ShowPoseMismatch
    {
        get { return _show_pose_mismatch; }
        set
        {
            if (_show_pose_mismatch != value)
            {
                _show_pose_mismatch = value;
                // Example: with VideoOpacity 0.3, turning this on sets alpha 1 and turning it off
                // sets 0.3 again.
                depthVisualizer.SetAlpha(value ? 1f : _video_opacity);
            }
        }
    }

    public bool AlignColorVideoToDepth
    {
        get { return depthVisualizer.GetEnabled(); }
        set
        {
            depthVisualizer.SetEnabled(value);
            RepaintAndPresent();
        }
    }

    public bool ShowThumbnails
    {
        get { return Thumbnails.isEnabled; }
        set
        {
            Thumbnails.isEnabled = value;
            RepaintAndPresent();
        }
    }

    public bool ShowGround
    {
        get { return Ground.ShowGrid; }
        set
        {
            Ground.ShowGrid = value;
            RepaintAndPresent();
        }
    }

    public bool ShowTrajectoryTargets
    {
        get { return TargetMarkers.TrailEnabled; }
        set
        {
            TargetMarkers.TrailEnabled = value;
            RepaintAndPresent();
        }
    }

    public bool ShowBackground
    {
        // Stored as the background overlay's source-only flag; Draw reads it to choose background
        // frames over foreground frames.
        get { return backgroundVisualizer.GetSourceOnly(); }
        set
        {
            backgroundVisualizer.SetSourceOnly(value);
            RepaintAndPresent();
        }
    }

    public CameraMarkerOverlay CameraArrayVisualizer
    {
        get { return cameraArrayView; }
    }

    public LightMarkerRenderer LightVisualizer
    {
        get { return _lights; }
        protected set { _lights = value; }
    }

    public DebugTextOverlay HUD
    {
        get { return hud; }
        private set { hud = value; }
    }

    public Character3D TargetCharacter3D
    {
        get { return _target_character; }
        private set
        {
            _target_character = value;
            NotifyPropertyChanged(StringLookup.LoadString(-1634217611));
        }
    }

    public CharacterView TargetCharacter3DVisualizer
    {
        get { return _target_character_visualizer; }
        protected set { _target_character_visualizer = value; }
    }

    public SpinnerOverlay ProgressIndicator
    {
        get { return progress_indicator; }
        protected set { progress_indicator = value; }
    }

    public List<Camera> Cameras
    {
        get { return _cameras; }
        set
        {
            // Replaces the list reference, hands it to the camera overlay, and raises the camera
            // notifications.
            _cameras = value;
            cameraArrayView.Cameras = value;
            OnCameraChanged();
        }
    }

    public ICollection<Camera> CamerasForBinding
    {
        get
        {
            // Returning null for one notification and the list on the next makes a binding see a
            // changed value even when the list object is the same.
            if (_internally_updating_cameras)
            {
                return null;
            }
            return Cameras;
        }
    }

    public int CurrentCameraIndex
    {
        get { return _current_camera_index; }
        protected set { _current_camera_index = value; }
    }

    public SwitchableCostFunction CostFunction
    {
        get { return _cost_function; }
        private set { _cost_function = value; }
    }

    public float DistanceBetweenCameras
    {
        get
        {
            // Measures only the first two cameras. Example: positions (0,0,5) and (1,0,5) give 1;
            // with fewer than two cameras the result is 0.
            if (Cameras != null && Cameras.Count > 1)
            {
                return (Cameras[1].Position - Cameras[0].Position).Length();
            }
            return 0f;
        }
    }

    public bool AutoDetectInitialCamera
    {
        get { return _auto_detect_initial_camera; }
        set
        {
            // Example: while IsAutoDetectInitialCameraEnabled is false, setting true still stores
            // false.
            if (!IsAutoDetectInitialCameraEnabled)
            {
                value = false;
            }
            _auto_detect_initial_camera = value;
        }
    }

    public bool IsAutoDetectInitialCameraEnabled
    {
        get { return _auto_detect_initial_camera_enabled; }
        set
        {
            _auto_detect_initial_camera_enabled = value;
            // Turning the gate off also clears the option; turning it back on does not restore it.
            if (!_auto_detect_initial_camera_enabled)
            {
                AutoDetectInitialCamera = false;
            }
        }
    }

    public bool AutoAdjustFOV
    {
        get { return _auto_adjust_fov; }
        set { _auto_adjust_fov = value; }
    }

    /// <summary>
    /// These four flags live on the cost function, which exists only after LoadContent, so reading
    /// or setting them earlier fails.
    /// </summary>
    public bool BalanceEnabled
    {
        get { return CostFunction.GetFlagTwo(); }
        set { CostFunction.SetFlagTwo(value); }
    }

    public bool FootTrackingEnabled
    {
        get { return CostFunction.GetFlagThree(); }
        set { CostFunction.SetFlagThree(value); }
    }

    public bool ShoulderTrackingEnabled
    {
        get { return CostFunction.GetFlagSix(); }
        set { CostFunction.SetFlagSix(value); }
    }

    public bool HeadTrackingEnabled
    {
        get { return CostFunction.GetFlagSeven(); }
        set { CostFunction.SetFlagSeven(value); }
    }

    public bool HideBackground
    {
        // Draw reads this to enable background distortion.
        get { return _hide_background; }
        set
        {
            _hide_background = value;
            RepaintAndPresent();
        }
    }

    public bool ShowDepthFromAllSensors
    {
        // When this is on and there are several cameras, Draw also renders the frames of every
        // camera other than the current one.
        get { return Kinect3DBoardVisualizer.GetShowOverlay(); }
        set
        {
            Kinect3DBoardVisualizer.SetShowOverlay(value);
            RepaintAndPresent();
        }
    }

    public Color ViewportBackgroundColor
    { 
        get 
        {
            return _viewport_background_color;
        }

        set 
        {
            // Besides storing the color that Draw clears with, this adjusts the camera marker
            // tint.
            SetViewportBackgroundColor(value);
            RepaintAndPresent();
        }
    }

    /// <summary>
    /// Synchronized locks the instance, so concurrent add and remove calls cannot lose a delegate
    /// while the combined handler is rebuilt.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddSetupCompletedHandler(EventHandler value)
    {
        _setup_completed_handler += value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveSetupCompletedHandler(EventHandler value)
    {
        _setup_completed_handler -= value;
    }

    /// <summary>
    /// Stores the clear color without repainting. A gray background darkens the camera markers to
    /// (64,64,64) and any other color resets them to white.
    /// </summary>
    private void SetViewportBackgroundColor(Color value)
    {
        _viewport_background_color = value;

        if (value == Color.Gray)
        {
            CameraArrayVisualizer.Tint = new Color(64, 64, 64);
            return;
        }

        CameraArrayVisualizer.Tint = Color.White;
    }

    public override void OnCameraChanged()
    {
        base.OnCameraChanged();

        // The second name is raised twice, once with CamerasForBinding returning null and once
        // with the list, so bound views reread the cameras.
        NotifyPropertyChanged(StringLookup.LoadString(-1634223776));
        _internally_updating_cameras = true;
        NotifyPropertyChanged(StringLookup.LoadString(-1634223803));
        _internally_updating_cameras = false;
        NotifyPropertyChanged(StringLookup.LoadString(-1634223803));
    }

    public override void LoadContent()
    {
        // The list starts with DefaultCamera, so Cameras[0] exists for ApplyProjectDescriptor and
        // Draw.
        _cameras = new List<Camera>();
        _cameras.Add(DefaultCamera);

        Ground = new GridAxesOverlay();

        depthVisualizer = new TextureOverlay();
        // The color and depth overlays start fully transparent.
        depthVisualizer.SetAlpha(0f);

        backgroundVisualizer = new DistortionRenderer();
        backgroundVisualizer.SetAlpha(0f);

        Model model = ContentManager.Load<Model>(StringLookup.LoadString(-1634223779));
        Character3DVisualizer = new CharacterView(model);

        Character3DVisualizer.showSkin = true;
        Character3DVisualizer.showSkinDepth = false;
        Character3DVisualizer.showBoneVisuals = true;

        cameraArrayView = new CameraMarkerOverlay(Cameras);

        LightVisualizer = new LightMarkerRenderer();

        Thumbnails = new MiniMapOverlay();

        HUD = new DebugTextOverlay();

        ProgressIndicator = new SpinnerOverlay();
        // The spinner starts hidden.
        ProgressIndicator.SetEnabled(false);

        Add(Ground);
        Add(WorldNode);
        Add(cameraArrayView);
        Add(depthVisualizer);
        Add(Character3DVisualizer);
        Add(backgroundVisualizer);
        Add(TargetMarkers);
        Add(Thumbnails);
        Add(HUD);                 // Heads-Up Display
        Add(ProgressIndicator);
        Add(LightVisualizer);

        Kinect3DBoardVisualizer = new CalibrationOverlay();
        Add(Kinect3DBoardVisualizer);

        // The cost function is built only after every overlay exists. Building it also fires the
        // setup-completed handlers, so listeners never see a half-built scene.
        base.LoadContent();
        NotifyPropertyChanged(StringLookup.LoadString(-1634217625));
        _CreateCostFunction();
        
        // A device reset rebuilds the cost function and resets the skin, so the setup-completed
        // handlers fire again after every reset.
        GraphicsDevice.DeviceReset += delegate
        {
            _CreateCostFunction();
            Character3DVisualizer.Skin.Reset();
        };

        // No frames at start, so Draw takes its no-frame branch until frame arrays are assigned.
        PrimaryBackground = null;
        PrimaryForeground = null;
    }

    private void _UpdateCameraExtrinsics()
    {
        Camera camera = DefaultCamera;
        // Camera-to-character distance plus one. Example: character 4 units away gives 5, and
        // WorldNode gets 4.9999.
        float distance_to_camera = (Character3D.CurrentPose.Translation - camera.Position).Length() + 1;

        // Depth video passes the fixed values 7 and 6 instead of the character distance.
        if (IsDepthVideo)
        {
            depthVisualizer.SetTransform(TextureOverlay.ComputeDefaultViewMatrix(this, 7.0f));
            backgroundVisualizer.SetTransform(TextureOverlay.ComputeDefaultViewMatrix(this, 6.0f));
        }
        else
        {
            depthVisualizer.SetTransform(TextureOverlay.ComputeDefaultViewMatrix(this, distance_to_camera));
            backgroundVisualizer.SetTransform(Matrix.Identity);
        }

        WorldNode.SetTransform(TextureOverlay.ComputeDefaultViewMatrix(this, distance_to_camera - 0.0001f));
    }

    private void _CreateCostFunction()
    {
        // Default cost-function resolution when the camera supplies neither an aspect ratio nor
        // one of the two listed widths.
        int resolution_width = 320;
        int resolution_height = 240;

        if (DefaultCamera.AspectRatio != 0)
        {
            // Width follows the aspect ratio at height 240. Example: 16/9 gives round(426.67) =
            // 427.
            resolution_width = (int)Math.Round(DefaultCamera.AspectRatio * resolution_height);
        }

        // For widths 800 and 640 the camera resolution is halved instead, overriding the
        // aspect-based width. Example: 640x480 gives 320x240, and 800x600 gives 400x300.
        if (DefaultCamera.ResolutionWidth == 800 || DefaultCamera.ResolutionWidth == 640)
        {
            resolution_width = DefaultCamera.ResolutionWidth / 2;
            resolution_height = DefaultCamera.ResolutionHeight / 2;
        }

        CostFunction = new SwitchableCostFunction(this, resolution_width, resolution_height);

        // Whatever frame arrays are set now are handed over, even null; SelectCamera and Draw hand
        // them over again later.
        CostFunction.SetRenderTargets(PrimaryBackground);
        CostFunction.SetBackTargets(PrimaryForeground);

        // The device's depth-stencil buffer is set back to the scene's own buffer.
        GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;

        // Handlers run on every rebuild, from LoadContent, device reset and
        // ApplyProjectDescriptor, and they receive null event args.
        if (_setup_completed_handler != null)
        {
            _setup_completed_handler(this, null);
        }
    }

    public ProjectDescriptor ProjectDescriptor
    {
        get
        {
            return _project_descriptor;
        }
        private set
        {
            _project_descriptor = value;
        }
    }

    public bool IsDepthVideo
    {
        get
        {
            return ProjectDescriptor.IsDepthVideo;
        }
    }

    /// <summary>
    /// Needs a non-empty Cameras list. The camera notifications are not raised here, so a caller
    /// wanting bound views refreshed must trigger them, for example through SelectCamera.
    /// </summary>
    public void ApplyProjectDescriptor(int resolution_width, int resolution_height, int cameras_count, ProjectDescriptor project_descriptor)
    {
        ProjectDescriptor = project_descriptor;

        SetViewportBackgroundColor(project_descriptor.DefaultViewportBackgroundColor);

        Character3DVisualizer.DepthEnabled = project_descriptor.IsDepthVideo;
        LightVisualizer.SetAlpha(project_descriptor.LightVisualizerAlpha);

        // The first existing camera becomes the default and the index goes back to 0, so Draw
        // indexing stays in range after the list is rebuilt.
        DefaultCamera = Cameras[0];
        CurrentCameraIndex = 0;
        DefaultCamera.ResolutionWidth = resolution_width;
        DefaultCamera.ResolutionHeight = resolution_height;
        DefaultCamera.Position = Scene.DefaultCameraPosition;
        DefaultCamera.Rotation = Quaternion.Identity;
        DefaultCamera.Target = Scene.DefaultCameraTarget;
        DefaultCamera.FieldOfView = project_descriptor.DefaultCameraFovInDegrees;
        DefaultCamera.PixelAspectRatio = project_descriptor.DefaultCameraPixelAspectRatio;

        // The list is cleared and refilled in place. A cameras_count below 1 still leaves exactly
        // the default camera.
        Cameras.Clear();
        Cameras.Add(DefaultCamera);

        for (int camera_index = 1; camera_index < cameras_count; camera_index++)
        {
            Camera _camera = new Camera();
            _camera.ResolutionWidth = DefaultCamera.ResolutionWidth;
            _camera.ResolutionHeight = DefaultCamera.ResolutionHeight;
            _camera.FieldOfView = project_descriptor.DefaultCameraFovInDegrees;
            _camera.PixelAspectRatio = project_descriptor.DefaultCameraPixelAspectRatio;
            _camera.Position = Scene.DefaultCameraPosition;
            // Offsets each extra camera along x by its index; ResetCameraPositions overwrites
            // these positions right after.
            _camera.Position += new Vector3(camera_index, 0, 0);

            Cameras.Add(_camera);
        }
        
        // More than four cameras are spread on a full circle, otherwise on a half circle. Example:
        // 3 cameras use HalfCircle and 6 use FullCircle.
        ResetCameraPositions((Cameras.Count > 4) ? ResetCameraPositionsMode.FullCircle : ResetCameraPositionsMode.HalfCircle);            
        _CreateCostFunction();
    }

    /// <summary>
    /// Puts the default camera back to the scene defaults and replaces the light. With more than
    /// one camera, every camera is then spun about the Y axis around the target, keeping its
    /// distance and height.
    /// </summary>
    public void ResetCameraPositions(ResetCameraPositionsMode mode)
    {
        DefaultCamera.Position = Scene.DefaultCameraPosition;
        DefaultCamera.Rotation = Quaternion.Identity;
        DefaultCamera.Target = Scene.DefaultCameraTarget;

        Light = Scene.CreateDefaultLight();

        if (Cameras.Count > 1)
        {
            Vector3 original_camera_position = Scene.DefaultCameraPosition;
            Vector3 look_at = Scene.DefaultCameraTarget;      // Position where camera is looking at

            float degree_offset;
            float degree_sign;

            switch (mode)
            {
                case (ResetCameraPositionsMode.HalfCircle):
                    degree_offset = 180;
                    degree_sign = 1;
                    break;

                case (ResetCameraPositionsMode.HalfCircleReverse):
                    degree_offset = 180;
                    degree_sign = -1;
                    break;

                case (ResetCameraPositionsMode.FullCircle):
                    degree_offset = 360;
                    degree_sign = 1;
                    break;

                case (ResetCameraPositionsMode.FullCircleReverse):
                    degree_offset = 360;
                    degree_sign = -1;
                    break;

                default:
                    // An unknown mode throws here, after the default camera and light have already
                    // been reset.
                    throw new NotSupportedException();
            }

            // The arc is split evenly across the cameras. Example: 3 cameras on a half circle are
            // 60 degrees apart.
            degree_offset /= Cameras.Count;

            Vector3 origin_to_original_position = original_camera_position - look_at;
             
            // Centers the arc on the default direction. Example: 3 cameras at 60 degrees start at
            // -60 and land at -60, 0 and 60; 6 cameras on a full circle land at -150 through 150.
            // The reverse modes walk the same angles in mirrored order.
            float start = -degree_sign * degree_offset * (Cameras.Count - 1) / 2.0f;

            for (int array_index = 0; array_index < Cameras.Count; array_index++)
            {
                float degree = start + degree_sign * degree_offset * array_index;

                Vector3 rotated_camera_direction = Vector3.Transform(origin_to_original_position, Matrix.CreateRotationY(MathHelper.ToRadians(degree)));

                // Rotation is cleared and Target is set, so each camera faces the shared look-at
                // point.
                Cameras[array_index].Rotation =  Quaternion.Identity;
                Cameras[array_index].Position = look_at + rotated_camera_direction;                    
                Cameras[array_index].Target = look_at;
            }
        } 
    }

    /// <summary>
    /// Prepares overlay textures with depth testing off, then restores blending and depth state and
    /// draws the scene. Any frame array that is set must have an entry at CurrentCameraIndex.
    /// </summary>
    public override void Draw()
    {
        Viewport original_viewport = GraphicsDevice.Viewport;
        
        // The depth buffer stays detached while overlays prepare their textures; it is restored
        // before the scene is drawn.
        GraphicsDevice.RenderState.DepthBufferEnable = false;
        GraphicsDevice.DepthStencilBuffer = null;

        // The thumbnails show the second sensor's frames when the descriptor reports RGB from the
        // depth sensor.
        var texturesToDisplay = ProjectDescriptor.HasRgbFromDepthSensor ? SecondaryForeground : PrimaryForeground;
        Thumbnails.tileTextures = texturesToDisplay;

        _UpdateCameraExtrinsics();

        // Distortion is on whenever pose mismatch is shown or the background is hidden.
        backgroundVisualizer.SetDistortionEnabled(ShowPoseMismatch || HideBackground);

        if (PrimaryForeground != null)
        {
            if (IsDepthVideo)
            {
                // MainView
                Texture2D foreground_texture = (PrimaryForeground == null) ? null : PrimaryForeground[CurrentCameraIndex];
                RestorableTexture2D background_texture = (PrimaryBackground == null) ? null : PrimaryBackground[CurrentCameraIndex];

                backgroundVisualizer.SetTextures(GraphicsDevice, foreground_texture, background_texture, _cameras[CurrentCameraIndex]);

                // SecondView
                if (ProjectDescriptor.HasRgbFromDepthSensor)
                {
                    // Null when no per-camera data covers the current index, for example when the
                    // array is shorter than the camera list.
                    IDepthToColorApproximation approximation_data = (_approximation_data_array != null && _approximation_data_array.Length > CurrentCameraIndex) ? _approximation_data_array[CurrentCameraIndex] : null;                       

                    Texture2D foreground_texture_2nd = (SecondaryForeground == null) ? null : SecondaryForeground[CurrentCameraIndex];
                    RestorableTexture2D background_texture_2nd = (SecondaryBackground == null) ? null : SecondaryBackground[CurrentCameraIndex];

                    // ShowBackground switches both sensors to their background frames at the same
                    // time.
                    if (ShowBackground)
                    {
                        depthVisualizer.Render(GraphicsDevice, background_texture, background_texture_2nd, approximation_data);
                    }
                    else
                    {
                        depthVisualizer.Render(GraphicsDevice, foreground_texture, foreground_texture_2nd, approximation_data);
                    }
                }
            }
            else
            {
                // Non-depth video shows the chosen frame directly on the color overlay and clears
                // the background overlay.
                if (ShowBackground)
                {
                    depthVisualizer.SetOutputTexture((PrimaryBackground == null) ? null : PrimaryBackground[CurrentCameraIndex]);
                }
                else
                {
                    depthVisualizer.SetOutputTexture(PrimaryForeground[CurrentCameraIndex]);
                }
                backgroundVisualizer.SetTextures(GraphicsDevice, null, null, null);
            }
        }
        else
        {
            depthVisualizer.SetOutputTexture(null);
            backgroundVisualizer.SetTextures(GraphicsDevice, null, null, null);
        }
        
        // This runs after the texture choice above, so in mismatch mode the cost function's output
        // replaces that texture and the HUD shows its weight.
        if (ShowPoseMismatch)
        {
            HUD.ShowDebugInfo = true;
            Character3DVisualizer.BoundingRectVisualizer.Enabled = true;

            if (CostFunction != null)
            {
                // The cost function gets the current frames again before it produces output.
                CostFunction.SetBackTargets(PrimaryForeground);

                depthVisualizer.SetOutputTexture(CostFunction.GetOutputTexture());
                HUD.DisplayValue = CostFunction.ComputeWeight(this);
            }
        }
        else
        {
            HUD.ShowDebugInfo = false;
            Character3DVisualizer.BoundingRectVisualizer.Enabled = false;
        }

        if (IsDepthVideo && HideBackground && ShowPoseMismatch == false)
        {
            HUD.ShowDebugInfo = false;
            Character3DVisualizer.BoundingRectVisualizer.Enabled = false;
        }

        Texture2D _background_texture = null;
        Texture2D _foreground_texture = null;

        if (PrimaryBackground != null)
        {
            _background_texture = PrimaryBackground[CurrentCameraIndex];
        }

        if (PrimaryForeground != null)
        {
            _foreground_texture = PrimaryForeground[CurrentCameraIndex];
        }

        // The skin is textured with the background frame and masked with the foreground frame of
        // the current camera; each is null when its array is unset.
        Character3DVisualizer.Skin.SetTexture(_background_texture);
        Character3DVisualizer.Skin.SetMaskTexture(_foreground_texture);

        // The HUD label follows the character's current selection and is cleared when nothing is
        // selected.
        if (Character3D.Selection != null)
        {
            HUD.OverlayText = Character3D.Selection.Name;
        }
        else
        {
            HUD.OverlayText = null;
        }

        // Drawing returns to the screen with the viewport saved at the start, in case preparation
        // changed either.
        GraphicsDevice.SetRenderTarget(0, null);
        GraphicsDevice.Viewport = original_viewport;

        // Standard source-alpha blending and the scene depth buffer are set before clearing with
        // the viewport color.
        GraphicsDevice.RenderState.AlphaBlendEnable = true;
        GraphicsDevice.RenderState.SourceBlend = Blend.SourceAlpha;
        GraphicsDevice.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
        GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
        GraphicsDevice.RenderState.MultiSampleAntiAlias = true;
        GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
        GraphicsDevice.RenderState.DepthBufferEnable = true;
        GraphicsDevice.Clear(_viewport_background_color);

        // All scene objects draw first, then the color overlay's scene pass, then the frames of
        // the other cameras.
        foreach (SceneComponent se in SceneObjects)
        {
            se.Draw(this);
        }

        depthVisualizer.RenderScene(this);
        _Visualization_Overlays(original_viewport);

        // Blending and anti-aliasing are switched off so later drawing starts without them.
        GraphicsDevice.RenderState.MultiSampleAntiAlias = false;
        GraphicsDevice.RenderState.AlphaBlendEnable = false;
    }

    private void _Visualization_Overlays(Viewport original_viewport)
    {
        // Only with several cameras and ShowDepthFromAllSensors on; the current camera is skipped
        // because the main pass already drew its frames.
        if (Cameras.Count > 1 && ShowDepthFromAllSensors)
        {
            for (int cameraIndex = 0; cameraIndex < Cameras.Count; cameraIndex++)
            {
                if (cameraIndex != CurrentCameraIndex)
                {
                    _Visualization(cameraIndex, original_viewport);
                }
            }
        }
    }

    /// <summary>
    /// Reuses the background overlay for another camera's frames. The overlay keeps those textures
    /// only until the next Draw, which sets its textures again on every path.
    /// </summary>
    private void _Visualization(int cameraIndex, Viewport original_viewport)
    {
        // Depth and blending are off while textures are set, then restored exactly as in Draw
        // before the overlay is drawn.
        GraphicsDevice.RenderState.DepthBufferEnable = false;
        GraphicsDevice.DepthStencilBuffer = null;
        GraphicsDevice.RenderState.AlphaBlendEnable = false;
        GraphicsDevice.RenderState.MultiSampleAntiAlias = false;

        // Indexes by cameraIndex, so a frame array that is set needs an entry for every camera.
        Texture2D _foreground_texture = (PrimaryForeground == null) ? null : PrimaryForeground[cameraIndex];
        RestorableTexture2D _background_texture = (PrimaryBackground == null) ? null : PrimaryBackground[cameraIndex];

        backgroundVisualizer.SetTextures(GraphicsDevice, _foreground_texture, _background_texture, _cameras[cameraIndex]);

        GraphicsDevice.SetRenderTarget(0, null);
        GraphicsDevice.Viewport = original_viewport;

        GraphicsDevice.RenderState.AlphaBlendEnable = true;
        GraphicsDevice.RenderState.SourceBlend = Blend.SourceAlpha;
        GraphicsDevice.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
        GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
        GraphicsDevice.RenderState.MultiSampleAntiAlias = true;
        GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
        GraphicsDevice.RenderState.DepthBufferEnable = true;

        backgroundVisualizer.Draw(this);            
    }

    /// <summary>
    /// cameraIndex must be a valid index into Cameras. If either frame array is set, CostFunction must
    /// already exist.
    /// </summary>
    public void SelectCamera(int cameraIndex)
    {
        // The chosen camera becomes the default, and its View and Projection become the scene's
        // before the notifications are raised.
        CurrentCameraIndex = cameraIndex;
        DefaultCamera = Cameras[cameraIndex];

        if (PrimaryBackground != null)
        {
            // The cost function is handed the frame arrays again, keeping it in step with the
            // selected camera.
            CostFunction.SetRenderTargets(PrimaryBackground);
        }

        if (PrimaryForeground != null)
        {
            CostFunction.SetBackTargets(PrimaryForeground);
        }
        
        cameraArrayView.Cameras = Cameras;

        View = DefaultCamera.View;
        Projection = DefaultCamera.Projection;

        OnCameraChanged();
    }

    public void SetTargetCharacter(Character3D character, List<Bone> bones)
    {
        // The previous target visualizer leaves the scene before any new one is built.
        if (TargetCharacter3DVisualizer != null)
        {
            Remove(TargetCharacter3DVisualizer);
        }

        TargetCharacter3D = character;

        if (_target_character != null)
        {
            // The new visualizer is initialized before it is added and copies skin opacity and the
            // skin-depth flag from the main character view.
            TargetCharacter3DVisualizer = new CharacterView(_target_character, bones);
            TargetCharacter3DVisualizer.Initialize(this);

            TargetCharacter3DVisualizer.skinOpacity = Character3DVisualizer.skinOpacity;
            TargetCharacter3DVisualizer.showSkinDepth = Character3DVisualizer.showSkinDepth;

            Add(TargetCharacter3DVisualizer);
        }
    }

    /// <summary>
    /// Only stored; Draw reads the entry for the current camera when the second sensor is in use.
    /// </summary>
    internal void SetDepthToColorApproximations(IDepthToColorApproximation[] approximation_data_array)
    {
        _approximation_data_array = approximation_data_array;
    }
}
