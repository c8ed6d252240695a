using ValueKind2 = System.Reflection.Emit.OperandType;
using System;
using System.IO;
using System.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

/// <summary>
/// Covers a camera buffer larger than the render target by drawing it as a grid of target-sized
/// tiles. Every tile lands on the same target area and is added into it.
/// </summary>
public sealed class TiledRenderPass2 : PostProcessEffect
{
    private int bufferSize;
    private int cameraBufferSize;
    protected EffectParameter SourceParameter;
    protected EffectParameter SecondSourceParameter;
    protected EffectParameter ThirdSourceParameter;
    /// <summary>
    /// The base target is sized from jointFilterWidth/Height, but tiles step by
    /// target.Width/Height. Both must describe the same size, or the column and row counts will not
    /// match the tile layout.
    /// </summary>
    public TiledRenderPass2(GraphicsDevice graphicsDevice, string effectName, SurfaceFormat surfaceFormat , int cameraBufferWidth, int cameraBufferHeight, int jointFilterWidth, int jointFilterHeight)
        : base(graphicsDevice, effectName, surfaceFormat , jointFilterWidth, jointFilterHeight) 
    {
        SourceParameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
        SecondSourceParameter = effect.Parameters[StringLookup.LoadString(-1634237534)];
        ThirdSourceParameter = effect.Parameters[StringLookup.LoadString(-1634237527)];
        // Tile column count, rounded up so a partial column at the right edge still gets a tile.
        // For example, a 1920-wide camera buffer with a 512-wide filter gives ceil(3.75) = 4
        // columns.
        bufferSize = (int)Math.Ceiling((double)cameraBufferWidth / (double)jointFilterWidth);
        // Tile row count, also rounded up. For example, 1080 rows with a 424-high filter gives
        // ceil(2.55) = 3 rows, so 4 x 3 = 12 tiles in all.
        cameraBufferSize = (int)Math.Ceiling((double)cameraBufferHeight / (double)jointFilterHeight);
        // The quad count must equal columns times rows. Every tileIndex built below falls in
        // 0..count-1 and needs its own slot.
        sampler = new QuadRenderer(graphicsDevice, target.Width, target.Height, bufferSize * cameraBufferSize);
        // Always sits at the target origin. Each tile is drawn over the same corner, and the
        // additive blend in RenderTiles sums the tiles instead of placing them side by side.
        Rectangle customViewportRect = new Rectangle(0,0,0,0);
        Rectangle customCameraBufferRect;
        customCameraBufferRect = new Rectangle();
        for (int i = 0; i < bufferSize; i++)
        {
            // Reset on every column because the clamp below shrinks the width for the last column
            // only.
            customCameraBufferRect.Width = target.Width;
            customCameraBufferRect.X = target.Width * i;
            // Right is X + Width, so this test needs both values set first.
            if (customCameraBufferRect.Right > cameraBufferWidth)
            {
                // Clamps the final column to what is left. With the numbers above, 1920 - 3 * 512
                // = 384 pixels wide.
                customCameraBufferRect.Width = cameraBufferWidth - customCameraBufferRect.X;
            }
            for (int j = 0; j < cameraBufferSize; j++)
            {
                // Reset on every row because the previous pass may have clamped it for the bottom
                // row.
                customCameraBufferRect.Height = target.Height;
                customCameraBufferRect.Y = target.Height * j;
                if (customCameraBufferRect.Bottom > cameraBufferHeight)
                {
                    // Clamps the bottom row. With the numbers above, 1080 - 2 * 424 = 232 pixels
                    // high.
                    customCameraBufferRect.Height = cameraBufferHeight - customCameraBufferRect.Y;
                }
                // The viewport takes the clamped source size, so an edge tile covers only part of
                // the target.
                customViewportRect.Width = customCameraBufferRect.Width;
                customViewportRect.Height = customCameraBufferRect.Height;
                // Column-major index. With 3 rows, column 2, row 1 gives 3 * 2 + 1 = 7.
                int tileIndex = (cameraBufferSize * i) + j;
                sampler.BuildQuad(cameraBufferWidth, cameraBufferHeight, customViewportRect, customCameraBufferRect, tileIndex);
            }
        }

        // Runs only after every quad is built, so the buffers hold all the tiles.
        sampler.CreateBuffers();
    }

    /// <summary>
    /// Single-source entry. The second and third sources are passed as null.
    /// </summary>
    public Texture2D Process(TextureSurface smooth)
    {
        return ProcessToTexture(smooth, null, null);
    }

    /// <summary>
    /// Two-source entry. The density source is passed as null.
    /// </summary>
    public Texture2D ProcessPair(TextureSurface smooth, TextureSurface colors)
    {
        return ProcessToTexture(smooth, colors, null);
    } 
   
    /// <summary>
    /// Draws all tiles additively into the target and leaves the target bound on the device.
    /// Callers that need a texture use ProcessToTexture, which unbinds it first.
    /// </summary>
    public RenderTarget2D RenderTiles(TextureSurface smooth, TextureSurface colors, TextureSurface density)
    {
        // Binds before clearing so the clear reaches this target and not the previous one.
        BindTarget();
        // Clears to zero because One/One blending adds onto whatever is already there. Without
        // this, the last call's totals would carry into this one.
        device.Clear(Color.TransparentBlack);
        SourceParameter.SetValue((Texture2D)smooth);
        // These parameters are looked up by name in the constructor and are null when the effect
        // does not declare them. The matching source is then not passed to the effect.
        if( SecondSourceParameter != null )
        {
            SecondSourceParameter.SetValue((Texture2D)colors);
        }
        if( ThirdSourceParameter != null )
        {
            ThirdSourceParameter.SetValue((Texture2D)density);
        }
        // SaveStateMode.None does not restore render states when the effect ends. The blend state
        // set below is turned off by hand afterwards.
        effect.Begin(SaveStateMode.None);
        effect.CurrentTechnique.Passes[0].Begin();
        // Set after the pass begins so these states are the ones in force when the tiles are
        // drawn.
        device.RenderState.AlphaBlendEnable = true;
        device.RenderState.AlphaBlendOperation = BlendFunction.Add;
        // One/One blend adds each tile's output at full weight. This is why overlapping tiles sum.
        device.RenderState.SourceBlend = Blend.One;
        device.RenderState.DestinationBlend = Blend.One;
        sampler.DrawAll();
        effect.CurrentTechnique.Passes[0].End();
        effect.End();
        // Turns blending back off so later draws on this device are not additive.
        device.RenderState.AlphaBlendEnable = false;
        return target;
    }

    /// <summary>
    /// Renders, then detaches the target before reading it. In XNA, GetTexture fails while the
    /// target is still set on the device.
    /// </summary>
    public Texture2D ProcessToTexture(TextureSurface smooth, TextureSurface colors, TextureSurface density)
    {
        RenderTiles(smooth,colors,density);
        device.SetRenderTarget(0, null);
        Texture2D texture = target.GetTexture();
        return texture;
    }

    /// <summary>
    /// Totals only the first channel (X / red) of each pixel on the top level. Half, full and
    /// single floats are summed as stored. Any format not listed is read as 8-bit Color.
    /// </summary>
    public static double SumChannelValues(Texture2D texture2D)
    {
        // The element type passed to GetData must match the texture format in size. Each supported
        // format therefore gets its own reader.
        if ( texture2D.Format == SurfaceFormat.HalfVector4 )
        {
            return SumHalfVector4(texture2D);
        }
        else if ( texture2D.Format == SurfaceFormat.Vector4 )
        {
            return SumVector4(texture2D);
        }
        else if ( texture2D.Format == SurfaceFormat.Single )
        {
            return SumSingle(texture2D);
        }
        else
        {
            // Color channels come back scaled to 0..1, so this total is in those units. For
            // example, 100 pixels of full red sum to 100.0, not 25500.
            return SumColor(texture2D);
        }
    }

    protected static double SumHalfVector4(Texture2D texture2D)
    {
        // One element per pixel on the top level. A 512 x 424 texture reads 217088 values.
        HalfVector4[] data = new HalfVector4[texture2D.Width * texture2D.Height];
        texture2D.GetData<HalfVector4>(data);
        // Accumulated in double so adding many small float values loses less precision than a
        // float total would.
        double sum = 0;
        for ( int i =0; i < data.Length; i++ )
        {
            // Only X is added. The other three channels are ignored.
            sum += data[i].ToVector4().X;
        }

        return sum;
    }

    protected static double SumColor(Texture2D texture2D)
    {
        Color[] data = new Color[texture2D.Width * texture2D.Height];
        texture2D.GetData<Color>(data);
        double sum = 0;
        for ( int i = 0; i < data.Length; i++ )
        {
            sum += data[i].ToVector4().X;
        }

        return sum;
    }

    protected static double SumVector4(Texture2D texture2D)
    {
        Vector4[] data = new Vector4[texture2D.Width * texture2D.Height];
        texture2D.GetData<Vector4>(data);
        double sum = 0;
        for ( int i = 0; i < data.Length; i++ )
        {
            sum += data[i].X;
        }

        return sum;
    }

    protected static double SumSingle( Texture2D texture2D )
    {
        // Single holds one float per pixel, so the array has one entry per pixel and the whole
        // value is summed.
        float[] data = new float[texture2D.Width * texture2D.Height];
        texture2D.GetData<float>(data);
        double sum = 0;
        for ( int i = 0; i < data.Length; i++ )
        {
            sum += data[i];
        }

        return sum;
    }
}

/// <summary>
/// Shows the license, restriction, information and yes/no dialogs, all owned by one parent window.
/// Each operation is dispatched through the shared handler table with this controller as its first
/// argument.
/// </summary>
internal sealed class LicenseDialogController : IConfigStore
{
    private readonly Window parentWindow;
    public LicenseDialogController(Window parentWindow)
    {
        // Rejected up front because every dialog shown later uses this window as its owner.
        if (parentWindow == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634234060));
        }
        this.parentWindow = parentWindow;
        // Runs last so the handler it dispatches to sees parentWindow already set.
        Initialize();
    }

    public IDocumentIo GetLicenseResult()
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        // Each call fetches the store and stream again and nothing is cached between calls. A
        // result of another type throws InvalidCastException at this cast.
        return (IDocumentIo)handlers.Execute(stream, "nr_MTeCE.%", new object[]{this}, null, null);
    }

    private void Initialize()
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        handlers.Execute(stream, "o:+=_eCE.%", new object[]{this}, null, null);
    }

    void IConfigStore.SetEnabled(bool productionMode)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        handlers.Execute(stream, "R=j)BeCE.%", new object[]{this, productionMode}, null, null);
    }

    bool IConfigStore.TryApply(ItemContext context)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        // The result is unboxed to bool, so a null result throws here instead of returning false.
        return (bool)handlers.Execute(stream, "QAF,DeCE.%", new object[]{this, context}, null, null);
    }

    bool IConfigStore.HasEntry(string warning)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        return (bool)handlers.Execute(stream, "8l=0keCE.%", new object[]{this, warning}, null, null);
    }

    void IConfigStore.RemoveEntry(string message)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        handlers.Execute(stream, ":0Q6#eCE.%", new object[]{this, message}, null, null);
    }

    bool? IConfigStore.TryCompare(string message, string name)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        // Cast to bool? rather than bool, so a null result passes through as no answer.
        return (bool?)handlers.Execute(stream, ",Z!\"CeCE.%", new object[]{this, message, name}, null, null);
    }

    bool IConfigStore.IsDirty()
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        return (bool)handlers.Execute(stream, "07ML(eCE.%", new object[]{this}, null, null);
    }

    /// <summary>
    /// Carries the owner and license context so the dialog can be shown later from this object with
    /// everything it needs.
    /// </summary>
    private sealed class LicenseDialogContext
    {
        public LicenseDialogController Host;
        public ItemContext License;
        /// <summary>
        /// Passes the stored parent window as the owner along with the license context.
        /// </summary>
        public bool ShowLicenseDialog()
        {
            return telriNor.License.UI.LicenseDialog.ValidateWindowAccess(Host.parentWindow, License);
        }
    }

    /// <summary>
    /// Holds message and caption until the prompt is shown.
    /// </summary>
    private sealed class YesNoCancelPrompt
    {
        public LicenseDialogController Host;
        public string Message;
        public string Caption;
        /// <summary>
        /// The result is Yes, No or Cancel. Closing the box without choosing returns Cancel.
        /// </summary>
        public MessageBoxResult ShowYesNoCancel()
        {
            return MessageBox.Show(Host.parentWindow, Message, Caption, MessageBoxButton.YesNoCancel);
        }
    }

    private sealed class InfoMessagePrompt
    {
        public LicenseDialogController Host;
        public string Message;
        public void ShowInfo()
        {
            // Uses the Hand icon, which WPF shows as the stop/error symbol, with a caption looked
            // up from the string table.
            MessageBox.Show(Host.parentWindow, Message, StringLookup.LoadString(-1634232616), MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }

    private sealed class RestrictionWarningPrompt
    {
        public LicenseDialogController Host;
        public string Message;
        public bool ShowRestrictionWarning()
        {
            // Returns the dialog's bool result unchanged, with the controller's window as owner.
            return telriNor.Controls.RestrictionWarningDialog.ShowRestrictionWarning(Host.parentWindow, Message);
        }
    }
}

/// <summary>
/// Fixed set of keys, each pairing an integer with a ValueKind2. The fields are readonly, so they
/// are set only in this constructor and stay the same for the life of the instance.
/// </summary>
internal sealed class ValueTable
{
    public readonly ItemKey Slot001;
    public readonly ItemKey Slot002;
    public readonly ItemKey Slot003;
    public readonly ItemKey Slot004;
    public readonly ItemKey Slot005;
    public readonly ItemKey Slot006;
    public readonly ItemKey Slot007;
    public readonly ItemKey Slot008;
    public readonly ItemKey Slot009;
    public readonly ItemKey Slot010;
    public readonly ItemKey Slot011;
    public readonly ItemKey Slot012;
    public readonly ItemKey Slot013;
    public readonly ItemKey Slot014;
    public readonly ItemKey Slot015;
    public readonly ItemKey Slot016;
    public readonly ItemKey Slot017;
    public readonly ItemKey Slot018;
    public readonly ItemKey Slot019;
    public readonly ItemKey Slot020;
    public readonly ItemKey Slot021;
    public readonly ItemKey Slot022;
    public readonly ItemKey Slot023;
    public readonly ItemKey Slot024;
    public readonly ItemKey Slot025;
    public readonly ItemKey Slot026;
    public readonly ItemKey Slot027;
    public readonly ItemKey Slot028;
    public readonly ItemKey Slot029;
    public readonly ItemKey Slot030;
    public readonly ItemKey Slot031;
    public readonly ItemKey Slot032;
    public readonly ItemKey Slot033;
    public readonly ItemKey Slot034;
    public readonly ItemKey Slot035;
    public readonly ItemKey Slot036;
    public readonly ItemKey Slot037;
    public readonly ItemKey Slot038;
    public readonly ItemKey Slot039;
    public readonly ItemKey Slot040;
    public readonly ItemKey Slot041;
    public readonly ItemKey Slot042;
    public readonly ItemKey Slot043;
    public readonly ItemKey Slot044;
    public readonly ItemKey Slot045;
    public readonly ItemKey Slot046;
    public readonly ItemKey Slot047;
    public readonly ItemKey Slot048;
    public readonly ItemKey Slot049;
    public readonly ItemKey Slot050;
    public readonly ItemKey Slot051;
    public readonly ItemKey Slot052;
    public readonly ItemKey Slot053;
    public readonly ItemKey Slot054;
    public readonly ItemKey Slot055;
    public readonly ItemKey Slot056;
    public readonly ItemKey Slot057;
    public readonly ItemKey Slot058;
    public readonly ItemKey Slot059;
    public readonly ItemKey Slot060;
    public readonly ItemKey Slot061;
    public readonly ItemKey Slot062;
    public readonly ItemKey Slot063;
    public readonly ItemKey Slot064;
    public readonly ItemKey Slot065;
    public readonly ItemKey Slot066;
    public readonly ItemKey Slot067;
    public readonly ItemKey Slot068;
    public readonly ItemKey Slot069;
    public readonly ItemKey Slot070;
    public readonly ItemKey Slot071;
    public readonly ItemKey Slot072;
    public readonly ItemKey Slot073;
    public readonly ItemKey Slot074;
    public readonly ItemKey Slot075;
    public readonly ItemKey Slot076;
    public readonly ItemKey Slot077;
    public readonly ItemKey Slot078;
    public readonly ItemKey Slot079;
    public readonly ItemKey Slot080;
    public readonly ItemKey Slot081;
    public readonly ItemKey Slot082;
    public readonly ItemKey Slot083;
    public readonly ItemKey Slot084;
    public readonly ItemKey Slot085;
    public readonly ItemKey Slot086;
    public readonly ItemKey Slot087;
    public readonly ItemKey Slot088;
    public readonly ItemKey Slot089;
    public readonly ItemKey Slot090;
    public readonly ItemKey Slot091;
    public readonly ItemKey Slot092;
    public readonly ItemKey Slot093;
    public readonly ItemKey Slot094;
    public readonly ItemKey Slot095;
    public readonly ItemKey Slot096;
    public readonly ItemKey Slot097;
    public readonly ItemKey Slot098;
    public readonly ItemKey Slot099;
    public readonly ItemKey Slot100;
    public readonly ItemKey Slot101;
    public readonly ItemKey Slot102;
    public readonly ItemKey Slot103;
    public readonly ItemKey Slot104;
    public readonly ItemKey Slot105;
    public readonly ItemKey Slot106;
    public readonly ItemKey Slot107;
    public readonly ItemKey Slot108;
    public readonly ItemKey Slot109;
    public readonly ItemKey Slot110;
    public readonly ItemKey Slot111;
    public readonly ItemKey Slot112;
    public readonly ItemKey Slot113;
    public readonly ItemKey Slot114;
    public readonly ItemKey Slot115;
    public readonly ItemKey Slot116;
    public readonly ItemKey Slot117;
    public readonly ItemKey Slot118;
    public readonly ItemKey Slot119;
    public readonly ItemKey Slot120;
    public readonly ItemKey Slot121;
    public readonly ItemKey Slot122;
    public readonly ItemKey Slot123;
    public readonly ItemKey Slot124;
    public readonly ItemKey Slot125;
    public readonly ItemKey Slot126;
    public readonly ItemKey Slot127;
    public readonly ItemKey Slot128;
    public readonly ItemKey Slot129;
    public readonly ItemKey Slot130;
    public readonly ItemKey Slot131;
    public readonly ItemKey Slot132;
    public readonly ItemKey Slot133;
    public readonly ItemKey Slot134;
    public readonly ItemKey Slot135;
    public readonly ItemKey Slot136;
    public readonly ItemKey Slot137;
    public readonly ItemKey Slot138;
    public readonly ItemKey Slot139;
    public readonly ItemKey Slot140;
    public readonly ItemKey Slot141;
    public readonly ItemKey Slot142;
    public readonly ItemKey Slot143;
    public readonly ItemKey Slot144;
    public readonly ItemKey Slot145;
    public readonly ItemKey Slot146;
    public readonly ItemKey Slot147;
    public readonly ItemKey Slot148;
    public readonly ItemKey Slot149;
    public readonly ItemKey Slot150;
    public readonly ItemKey Slot151;
    public readonly ItemKey Slot152;
    public readonly ItemKey Slot153;
    public readonly ItemKey Slot154;
    public readonly ItemKey Slot155;
    public readonly ItemKey Slot156;
    public readonly ItemKey Slot157;
    public readonly ItemKey Slot158;
    public readonly ItemKey Slot159;
    public readonly ItemKey Slot160;
    public readonly ItemKey Slot161;
    public readonly ItemKey Slot162;
    public readonly ItemKey Slot163;
    public readonly ItemKey Slot164;
    public readonly ItemKey Slot165;
    public readonly ItemKey Slot166;
    public readonly ItemKey Slot167;
    public readonly ItemKey Slot168;
    public readonly ItemKey Slot169;
    public readonly ItemKey Slot170;
    public readonly ItemKey Slot171;
    public readonly ItemKey Slot172;
    public readonly ItemKey Slot173;
    public readonly ItemKey Slot174;
    public readonly ItemKey Slot175;
    public readonly ItemKey Slot176;
    public readonly ItemKey Slot177;
    public readonly ItemKey Slot178;
    public readonly ItemKey Slot179;
    public readonly ItemKey Slot180;
    public readonly ItemKey Slot181;
    public readonly ItemKey Slot182;
    public readonly ItemKey Slot183;
    public readonly ItemKey Slot184;
    public readonly ItemKey Slot185;
    public readonly ItemKey Slot186;
    public readonly ItemKey Slot187;
    public readonly ItemKey Slot188;
    public readonly ItemKey Slot189;
    public readonly ItemKey Slot190;
    public readonly ItemKey Slot191;
    public readonly ItemKey Slot192;
    public readonly ItemKey Slot193;
    public readonly ItemKey Slot194;
    public readonly ItemKey Slot195;
    public readonly ItemKey Slot196;
    public readonly ItemKey Slot197;
    public readonly ItemKey Slot198;
    public readonly ItemKey Slot199;
    public readonly ItemKey Slot200;
    public readonly ItemKey Slot201;
    public readonly ItemKey Slot202;
    public readonly ItemKey Slot203;
    public readonly ItemKey Slot204;
    public readonly ItemKey Slot205;
    public readonly ItemKey Slot206;
    public readonly ItemKey Slot207;
    public readonly ItemKey Slot208;
    public readonly ItemKey Slot209;
    public readonly ItemKey Slot210;
    public readonly ItemKey Slot211;
    public readonly ItemKey Slot212;
    /// <summary>
    /// Assignments are not in slot order. Each one sets an independent field, so every slot from
    /// 001 to 212 must appear exactly once here or stay default.
    /// </summary>
    public ValueTable()
    {
        Slot166 = new ItemKey(1494962776, (ValueKind2)5);
        Slot117 = new ItemKey(-1267885259, (ValueKind2)5);
        Slot161 = new ItemKey(-530062203, (ValueKind2)5);
        Slot181 = new ItemKey(1573506576, (ValueKind2)5);
        Slot146 = new ItemKey(-905314967, (ValueKind2)5);
        Slot119 = new ItemKey(398424182, (ValueKind2)4);
        Slot130 = new ItemKey(1754199278, (ValueKind2)5);
        Slot160 = new ItemKey(243740503, (ValueKind2)5);
        Slot111 = new ItemKey(-212888999, (ValueKind2)13);
        Slot177 = new ItemKey(1269141955, (ValueKind2)0);
        Slot080 = new ItemKey(-1344632069, (ValueKind2)5);
        Slot050 = new ItemKey(885507090, (ValueKind2)5);
        Slot207 = new ItemKey(-1233832697, (ValueKind2)13);
        Slot069 = new ItemKey(128989449, (ValueKind2)5);
        Slot103 = new ItemKey(-804041148, (ValueKind2)5);
        Slot012 = new ItemKey(751349670, (ValueKind2)5);
        Slot036 = new ItemKey(-105176529, (ValueKind2)5);
        Slot112 = new ItemKey(1128251982, (ValueKind2)5);
        Slot127 = new ItemKey(373415660, (ValueKind2)5);
        Slot183 = new ItemKey(742706027, (ValueKind2)5);
        Slot011 = new ItemKey(-1303406543, (ValueKind2)5);
        Slot045 = new ItemKey(-529036608, (ValueKind2)5);
        Slot131 = new ItemKey(1027683219, (ValueKind2)5);
        Slot188 = new ItemKey(-443182595, (ValueKind2)5);
        Slot178 = new ItemKey(959367908, (ValueKind2)5);
        Slot024 = new ItemKey(-49107328, (ValueKind2)5);
        Slot040 = new ItemKey(1981651084, (ValueKind2)14);
        Slot169 = new ItemKey(-867433643, (ValueKind2)5);
        Slot128 = new ItemKey(-1010260523, (ValueKind2)5);
        Slot187 = new ItemKey(757282408, (ValueKind2)5);
        Slot101 = new ItemKey(-1761801850, (ValueKind2)14);
        Slot028 = new ItemKey(1768266896, (ValueKind2)5);
        Slot118 = new ItemKey(-1437059094, (ValueKind2)5);
        Slot065 = new ItemKey(682666693, (ValueKind2)5);
        Slot054 = new ItemKey(-197778427, (ValueKind2)5);
        Slot077 = new ItemKey(26557935, (ValueKind2)1);
        Slot068 = new ItemKey(1128570818, (ValueKind2)5);
        Slot094 = new ItemKey(1837397313, (ValueKind2)5);
        Slot201 = new ItemKey(127597325, (ValueKind2)5);
        Slot081 = new ItemKey(405381747, (ValueKind2)5);
        Slot056 = new ItemKey(-1235845130, (ValueKind2)5);
        Slot150 = new ItemKey(1023498617, (ValueKind2)5);
        Slot002 = new ItemKey(1421983992, (ValueKind2)13);
        Slot090 = new ItemKey(1031246241, (ValueKind2)5);
        Slot147 = new ItemKey(2079642506, (ValueKind2)13);
        Slot078 = new ItemKey(-2147317085, (ValueKind2)5);
        Slot137 = new ItemKey(-1006848540, (ValueKind2)1);
        Slot135 = new ItemKey(721097916, (ValueKind2)5);
        Slot172 = new ItemKey(-1361444858, (ValueKind2)17);
        Slot072 = new ItemKey(-589499762, (ValueKind2)5);
        Slot174 = new ItemKey(587929023, (ValueKind2)5);
        Slot108 = new ItemKey(-675789150, (ValueKind2)13);
        Slot186 = new ItemKey(1409217530, (ValueKind2)5);
        Slot085 = new ItemKey(375870437, (ValueKind2)5);
        Slot006 = new ItemKey(-2133359785, (ValueKind2)5);
        Slot009 = new ItemKey(2077005333, (ValueKind2)5);
        Slot163 = new ItemKey(983537711, (ValueKind2)12);
        Slot014 = new ItemKey(2086344816, (ValueKind2)5);
        Slot058 = new ItemKey(-409745579, (ValueKind2)4);
        Slot004 = new ItemKey(2090922433, (ValueKind2)0);
        Slot105 = new ItemKey(-343965661, (ValueKind2)5);
        Slot022 = new ItemKey(-750053089, (ValueKind2)7);
        Slot018 = new ItemKey(1869914891, (ValueKind2)0);
        Slot199 = new ItemKey(-593615454, (ValueKind2)0);
        Slot047 = new ItemKey(1291997942, (ValueKind2)14);
        Slot096 = new ItemKey(256659683, (ValueKind2)5);
        Slot070 = new ItemKey(953458424, (ValueKind2)5);
        Slot142 = new ItemKey(-946727090, (ValueKind2)18);
        Slot212 = new ItemKey(-1121137766, (ValueKind2)5);
        Slot092 = new ItemKey(-1801325301, (ValueKind2)5);
        Slot097 = new ItemKey(2147079421, (ValueKind2)5);
        Slot136 = new ItemKey(-2019009750, (ValueKind2)5);
        Slot038 = new ItemKey(760248030, (ValueKind2)5);
        Slot076 = new ItemKey(-921554855, (ValueKind2)5);
        Slot084 = new ItemKey(-225431627, (ValueKind2)5);
        Slot151 = new ItemKey(1701320237, (ValueKind2)5);
        Slot091 = new ItemKey(13689959, (ValueKind2)5);
        Slot102 = new ItemKey(-1141112700, (ValueKind2)4);
        Slot202 = new ItemKey(127299552, (ValueKind2)5);
        Slot001 = new ItemKey(1735841384, (ValueKind2)5);
        Slot003 = new ItemKey(456994105, (ValueKind2)5);
        Slot140 = new ItemKey(643207894, (ValueKind2)5);
        Slot210 = new ItemKey(445842676, (ValueKind2)5);
        Slot008 = new ItemKey(-1678482986, (ValueKind2)5);
        Slot203 = new ItemKey(66762135, (ValueKind2)5);
        Slot122 = new ItemKey(-1057451068, (ValueKind2)5);
        Slot017 = new ItemKey(-863433877, (ValueKind2)13);
        Slot116 = new ItemKey(170052832, (ValueKind2)13);
        Slot060 = new ItemKey(-1033889686, (ValueKind2)5);
        Slot041 = new ItemKey(-1721111983, (ValueKind2)5);
        Slot032 = new ItemKey(1897135870, (ValueKind2)5);
        Slot134 = new ItemKey(-2033993846, (ValueKind2)4);
        Slot197 = new ItemKey(-1341113592, (ValueKind2)5);
        Slot066 = new ItemKey(1040200838, (ValueKind2)5);
        Slot164 = new ItemKey(-1582224631, (ValueKind2)5);
        Slot204 = new ItemKey(-585570663, (ValueKind2)3);
        Slot139 = new ItemKey(1874973627, (ValueKind2)1);
        Slot049 = new ItemKey(-961067648, (ValueKind2)5);
        Slot042 = new ItemKey(-1003753230, (ValueKind2)5);
        Slot209 = new ItemKey(325459036, (ValueKind2)5);
        Slot180 = new ItemKey(-1021024782, (ValueKind2)0);
        Slot145 = new ItemKey(1654478871, (ValueKind2)18);
        Slot057 = new ItemKey(1160112540, (ValueKind2)5);
        Slot019 = new ItemKey(-824408451, (ValueKind2)5);
        Slot171 = new ItemKey(1741951319, (ValueKind2)4);
        Slot043 = new ItemKey(-265662312, (ValueKind2)0);
        Slot120 = new ItemKey(2096534304, (ValueKind2)5);
        Slot044 = new ItemKey(1762772605, (ValueKind2)5);
        Slot046 = new ItemKey(1124721751, (ValueKind2)0);
        Slot159 = new ItemKey(442178212, (ValueKind2)5);
        Slot175 = new ItemKey(1074042590, (ValueKind2)5);
        Slot086 = new ItemKey(1114018065, (ValueKind2)5);
        Slot173 = new ItemKey(-1854606721, (ValueKind2)5);
        Slot064 = new ItemKey(1064283641, (ValueKind2)5);
        Slot063 = new ItemKey(1679906418, (ValueKind2)5);
        Slot082 = new ItemKey(1443447447, (ValueKind2)5);
        Slot104 = new ItemKey(283361539, (ValueKind2)5);
        Slot153 = new ItemKey(-539940745, (ValueKind2)14);
        Slot087 = new ItemKey(-1501054877, (ValueKind2)5);
        Slot089 = new ItemKey(1339430813, (ValueKind2)13);
        Slot071 = new ItemKey(-2104522408, (ValueKind2)5);
        Slot124 = new ItemKey(2005746359, (ValueKind2)5);
        Slot158 = new ItemKey(426251093, (ValueKind2)2);
        Slot193 = new ItemKey(-1708708619, (ValueKind2)14);
        Slot149 = new ItemKey(-264902638, (ValueKind2)5);
        Slot083 = new ItemKey(1602634662, (ValueKind2)5);
        Slot030 = new ItemKey(806841332, (ValueKind2)1);
        Slot095 = new ItemKey(-725264012, (ValueKind2)5);
        Slot196 = new ItemKey(540053286, (ValueKind2)13);
        Slot121 = new ItemKey(468943686, (ValueKind2)10);
        Slot093 = new ItemKey(1132213886, (ValueKind2)5);
        Slot031 = new ItemKey(-209791000, (ValueKind2)5);
        Slot048 = new ItemKey(1404876192, (ValueKind2)5);
        Slot007 = new ItemKey(-487425171, (ValueKind2)5);
        Slot205 = new ItemKey(1961126185, (ValueKind2)1);
        Slot141 = new ItemKey(-2044762723, (ValueKind2)5);
        Slot184 = new ItemKey(771145409, (ValueKind2)5);
        Slot191 = new ItemKey(-362681168, (ValueKind2)5);
        Slot067 = new ItemKey(1687555157, (ValueKind2)5);
        Slot195 = new ItemKey(-799579659, (ValueKind2)18);
        Slot025 = new ItemKey(-318090568, (ValueKind2)0);
        Slot170 = new ItemKey(938583221, (ValueKind2)16);
        Slot185 = new ItemKey(1159387889, (ValueKind2)5);
        Slot190 = new ItemKey(915569380, (ValueKind2)5);
        Slot168 = new ItemKey(2005590239, (ValueKind2)5);
        Slot033 = new ItemKey(-2093775887, (ValueKind2)5);
        Slot075 = new ItemKey(-837973722, (ValueKind2)13);
        Slot029 = new ItemKey(-1298193277, (ValueKind2)5);
        Slot143 = new ItemKey(-885615280, (ValueKind2)13);
        Slot005 = new ItemKey(543301330, (ValueKind2)0);
        Slot035 = new ItemKey(444567672, (ValueKind2)5);
        Slot099 = new ItemKey(-1720002707, (ValueKind2)5);
        Slot155 = new ItemKey(1650903493, (ValueKind2)4);
        Slot154 = new ItemKey(1118195252, (ValueKind2)5);
        Slot020 = new ItemKey(-237369035, (ValueKind2)5);
        Slot088 = new ItemKey(-2005231510, (ValueKind2)0);
        Slot206 = new ItemKey(1058976038, (ValueKind2)5);
        Slot023 = new ItemKey(-1271155113, (ValueKind2)5);
        Slot016 = new ItemKey(1042332949, (ValueKind2)5);
        Slot034 = new ItemKey(-445708213, (ValueKind2)5);
        Slot156 = new ItemKey(1425514604, (ValueKind2)11);
        Slot167 = new ItemKey(1429297, (ValueKind2)5);
        Slot208 = new ItemKey(-1064988919, (ValueKind2)5);
        Slot176 = new ItemKey(890981432, (ValueKind2)5);
        Slot109 = new ItemKey(1661947807, (ValueKind2)13);
        Slot148 = new ItemKey(964599197, (ValueKind2)5);
        Slot039 = new ItemKey(867919681, (ValueKind2)13);
        Slot182 = new ItemKey(-993650428, (ValueKind2)5);
        Slot162 = new ItemKey(-850726406, (ValueKind2)18);
        Slot051 = new ItemKey(-146318007, (ValueKind2)5);
        Slot107 = new ItemKey(551185829, (ValueKind2)5);
        Slot098 = new ItemKey(1725082708, (ValueKind2)5);
        Slot074 = new ItemKey(1993722572, (ValueKind2)5);
        Slot198 = new ItemKey(499153105, (ValueKind2)5);
        Slot052 = new ItemKey(192922428, (ValueKind2)5);
        Slot010 = new ItemKey(1114109863, (ValueKind2)5);
        Slot037 = new ItemKey(-553548338, (ValueKind2)5);
        Slot129 = new ItemKey(-2135510276, (ValueKind2)0);
        Slot100 = new ItemKey(-1359165781, (ValueKind2)5);
        Slot189 = new ItemKey(610030423, (ValueKind2)5);
        Slot133 = new ItemKey(950085680, (ValueKind2)1);
        Slot211 = new ItemKey(-716588917, (ValueKind2)5);
        Slot138 = new ItemKey(1937627165, (ValueKind2)5);
        Slot125 = new ItemKey(-353467277, (ValueKind2)5);
        Slot165 = new ItemKey(242016940, (ValueKind2)5);
        Slot061 = new ItemKey(-146040417, (ValueKind2)0);
        Slot115 = new ItemKey(1225494180, (ValueKind2)5);
        Slot013 = new ItemKey(-1592765853, (ValueKind2)5);
        Slot053 = new ItemKey(1408175541, (ValueKind2)5);
        Slot123 = new ItemKey(-885262834, (ValueKind2)18);
        Slot110 = new ItemKey(-180188031, (ValueKind2)13);
        Slot113 = new ItemKey(-226603412, (ValueKind2)5);
        Slot021 = new ItemKey(-2001817723, (ValueKind2)5);
        Slot026 = new ItemKey(-1376221163, (ValueKind2)5);
        Slot126 = new ItemKey(1858121314, (ValueKind2)13);
        Slot062 = new ItemKey(-1451929169, (ValueKind2)5);
        Slot059 = new ItemKey(-801416921, (ValueKind2)5);
        Slot027 = new ItemKey(14062170, (ValueKind2)13);
        Slot132 = new ItemKey(-439424590, (ValueKind2)9);
        Slot157 = new ItemKey(-212697526, (ValueKind2)14);
        Slot194 = new ItemKey(626446716, (ValueKind2)13);
        Slot152 = new ItemKey(-1649734238, (ValueKind2)5);
        Slot106 = new ItemKey(-334482008, (ValueKind2)0);
        Slot200 = new ItemKey(81507539, (ValueKind2)5);
        Slot073 = new ItemKey(780643181, (ValueKind2)18);
        Slot055 = new ItemKey(1802861226, (ValueKind2)5);
        Slot015 = new ItemKey(862241821, (ValueKind2)5);
        Slot192 = new ItemKey(-1532597422, (ValueKind2)0);
        Slot114 = new ItemKey(-1162349532, (ValueKind2)5);
        Slot144 = new ItemKey(65823955, (ValueKind2)5);
        Slot079 = new ItemKey(1558211403, (ValueKind2)5);
        Slot179 = new ItemKey(474989747, (ValueKind2)16);
    }
}
