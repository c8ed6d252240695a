/*
 * A Windows Forms control that owns an XNA GraphicsDevice and serves it to others through
 * IGraphicsDeviceService. The constructor fills in presentation parameters. The device is created
 * once the window handle exists. Painting recovers a lost device when possible, then clears, lets
 * Paint handlers draw, and presents. When the handle is destroyed, the device is disposed and set
 * to null. Listeners hear of creation, the start and end of a reset, and disposal through the four
 * events.
 */
namespace telriNor.XnaIntegration
{
  using System;
  using System.Windows.Forms;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;
  using Microsoft.Xna.Framework.Input;

  public class XnaFormsControl : Control, IGraphicsDeviceService
  {
    GraphicsDevice graphicsDevice;
    protected Viewport viewport;

    public XnaFormsControl()
    {
      // The control paints itself fully in WM_PAINT with no background erase, and it can take
      // focus.
      this.SetStyle(
        ControlStyles.UserPaint |
        ControlStyles.Opaque |
        ControlStyles.Selectable |
        ControlStyles.AllPaintingInWmPaint,
        true);

      PresentationParameters = new PresentationParameters();
      PresentationParameters.AutoDepthStencilFormat = DepthFormat.Depth24Stencil8;

      float aspectRatio = 4.0f / 3.0f;
      // The back buffer is 4:3 at the primary monitor's height, e.g. 1080 gives 1440x1080,
      // whatever the control's size.
      PresentationParameters.BackBufferWidth = (int)(aspectRatio * System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height);
      PresentationParameters.BackBufferHeight = System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height;

      PresentationParameters.EnableAutoDepthStencil = true;
      PresentationParameters.PresentationInterval = PresentInterval.Immediate;
      PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;

      int quality;
      MultiSampleType msaa = MultiSampleType.FourSamples;
      // Tries four samples, then two, then none; each check reports how many quality levels the
      // adapter offers.
      bool multisample = GraphicsAdapter.DefaultAdapter.CheckDeviceMultiSampleType(DeviceType.Hardware, SurfaceFormat.Color, true, msaa, out quality);
      if (!multisample)
      {
        msaa = MultiSampleType.TwoSamples;
        multisample = GraphicsAdapter.DefaultAdapter.CheckDeviceMultiSampleType(DeviceType.Hardware, SurfaceFormat.Color, true, msaa, out quality);
        if (!multisample)
        {
          msaa = MultiSampleType.None;
          quality = 1;
        }
      }
      PresentationParameters.MultiSampleType = msaa;
      // Quality levels run from 0 to count minus 1. In the no-multisample case, quality is 1, so
      // the level becomes 0.
      PresentationParameters.MultiSampleQuality = quality - 1;

      PresentationParameters.IsFullScreen = false;
    }

    public Viewport Viewport
    {
      get { return viewport; }
    }

    public PresentationParameters PresentationParameters { get; protected set; }

    protected override void CreateHandle()
    {
      base.CreateHandle();

      // XNA Mouse positions are reported relative to this control's window.
      Mouse.WindowHandle = this.Handle;

      PresentationParameters.DeviceWindowHandle = this.Handle;
      // The device needs the window handle, so it can only be created after base.CreateHandle.
      CreateXNAGraphicsDevice();
    }

    /// <summary>
    /// This method allows the PresentationParameters object to be updated after
    /// one or more of the properties has been changed and then the XNA
    /// GraphicsDevice to be reset to match. This should be used sparingly and
    /// would be a good candidate for an event.
    /// </summary>
    public void Reset(int backBufferWidth, int backBufferHeight)
    {
      this.PresentationParameters.BackBufferWidth = backBufferWidth;
      this.PresentationParameters.BackBufferHeight = backBufferHeight;

      if (DeviceResetting != null)
        DeviceResetting(this, new EventArgs());

      GraphicsDevice.Reset(this.PresentationParameters);

      if (DeviceReset != null)
        DeviceReset(this, new EventArgs());
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      // NotReset means the device was lost but can be reset now. While it is still lost, nothing
      // is drawn this time.
      if (GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.NotReset)
      {
        GraphicsDevice.Reset(this.PresentationParameters);
      }

      if (GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.Normal)
      {
        // Draws to the back buffer. base.OnPaint raises Paint so subscribers draw between the gray
        // clear and Present.
        this.GraphicsDevice.SetRenderTarget(0, null);
        this.graphicsDevice.Clear(Color.Gray);

        base.OnPaint(e);

        this.graphicsDevice.Present();
      }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
      // Disposing listeners run while the device is still usable.
      if (DeviceDisposing != null)
        DeviceDisposing(this, new EventArgs());

      graphicsDevice.Dispose();
      graphicsDevice = null;

      base.OnHandleDestroyed(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      // Only the stored viewport tracks the control's size; the device's own viewport is not
      // changed here.
      viewport.X = 0;
      viewport.Y = 0;
      viewport.Width=Size.Width;
      viewport.Height = Size.Height;

      base.OnSizeChanged(e);
    }

    /// <summary>
    /// Returns the client point unchanged as a vector.
    /// </summary>
    public Vector2 ToBackBufferCoords(System.Drawing.Point point)
    {
      // We could add a transform to compensate for the window's border and
      // title.
      var coords = new Vector2((float)point.X, (float)point.Y);

      return coords;
    }

    /// <summary>
    /// Null before the handle is created and after it is destroyed.
    /// </summary>
    public GraphicsDevice GraphicsDevice
    {
      get
      {
        return graphicsDevice;
      }
    }

    protected void CreateXNAGraphicsDevice()
    {
      // If a hardware device cannot be created, a null reference device is used, which accepts
      // calls but renders nothing.
      GraphicsAdapter adapter = GraphicsAdapter.DefaultAdapter;
      try
      {
        // Attempt to create a HAL device (full hardware).
        graphicsDevice = new GraphicsDevice(adapter, DeviceType.Hardware, Handle, PresentationParameters);
      }
      catch (InvalidOperationException)
      {
        // If no HAL device found, fall back to a null reference device.
        graphicsDevice = new GraphicsDevice(adapter, DeviceType.NullReference, Handle, PresentationParameters);
      }

      //we must also provide a back_buffer-sized viewport
      this.viewport = graphicsDevice.Viewport;

      // Raised after the viewport is set, so listeners see a ready device.
      if (DeviceCreated != null)
        DeviceCreated(this, new EventArgs());
    }

    /// <summary>
    /// The four events follow IGraphicsDeviceService and are raised only when handlers are
    /// attached.
    /// </summary>
    public event EventHandler DeviceCreated;
    public event EventHandler DeviceDisposing;
    public event EventHandler DeviceReset;
    public event EventHandler DeviceResetting;
  }
}
