/*
 * Draws three kinds of overlay with XNA: a trail of bone motion segments, a rotating spinner, and
 * a brightness measurement of a rendered texture. BoneTrailEffect computes per-frame bone
 * positions the first time they are needed, caches them on the project's frames, and draws one
 * instanced segment per pair of consecutive frames. SpinnerOverlay bakes thirty fading bars into
 * its vertex buffer once, then turns the whole ring a step on every draw. BrightnessSampler
 * shrinks a source texture with an effect pass and then averages the small result on the CPU,
 * using the averaging code that matches its surface format.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor;
using telriNor.SceneGraph;
using telriNor.MotionCapture;
using telriNor.CharacterAnimation;

/// <summary>
/// Instanced renderer that shows the path of the selected bone across the project's region of
/// interest. It rebuilds all instance data inside Draw, so Update has nothing to do.
/// </summary>
public sealed class BoneTrailEffect : InstancedMeshRenderer
{
    public bool TrailEnabled;
    public Project MotionProject = null;
    public Character3D Character = null;
    public TimelineClip ActiveClip = null;

    public BoneTrailEffect()
    {
        // Counter-clockwise faces are culled and lighting is on, so the segments are drawn through
        // DrawLit as shaded solids.
        cullMode = CullMode.CullCounterClockwiseFace;
        lightingEnabled = true;
    }

    protected override SkinnedVertex2[] CreateVertices()
    {
        return GradientPrimitive.CreateDefaultVertices();
    }

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
    }

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        if (MotionProject != null && Character != null && TrailEnabled)
        {
            // Traces the selected bone, or the character's root bone if nothing is selected.
            var bone = Character.Selection;
            if (bone == null)
            {
                bone = Character.Root;
            }

            var b = MotionProject.RegionOfInterest.BeginFrame;
            // The end frame is clamped to the last valid frame index. For example, with EndFrame
            // 100 and 50 frames, e is 49.
            var e = Math.Min(MotionProject.RegionOfInterest.EndFrame, MotionProject.Frames.Length - 1);
            // One slot per frame in the range. For example, with b = 10 and e = 15 there are 5
            // slots, the loop runs i = 10 to 13, and segments fill j = 1 to 3.
            var waypoints = new InstanceData[e - b];
            var foundPoints = false;
            for (var i = b; i < e - 1; i++)
            {
                var j = i - b;

                // Absolute poses are built lazily and stored on the frame, so later draws reuse
                // them. matrixCache has to be assigned before the loop below reads its
                // translations.
                if (MotionProject.Frames[i].positions == null)
                {
                    // The cache holds one world-space position per bone, indexed by bone.Index.
                    MotionProject.Frames[i].positions = new Vector3[Character.Bones.Count];
                    MotionProject.Frames[i].matrixCache = Character.ToAbsolutePose(MotionProject.Frames[i].pose);

                    for (var iJoint = 0; iJoint < Character.Bones.Count; iJoint++)
                    {
                        MotionProject.Frames[i].positions[iJoint] = MotionProject.Frames[i].matrixCache[iJoint].Translation;
                    }
                }

                // A segment needs the previous frame's position, so the first frame of the range
                // only fills the cache. Slot j = 0 is never written.
                if (MotionProject.Frames[i].positions != null &&
                    i > b)
                {
                    foundPoints = true;

                    // Segments are green by default and turn blue below when they fall inside the
                    // active clip.
                    waypoints[j].Tint = new Vector4(0, 1, 0, 1);
                    var p0 = MotionProject.Frames[i - 1].positions[bone.Index];
                    var p1 = MotionProject.Frames[i].positions[bone.Index];
                    var deltaP = (p1 - p0);
                    // Rotates the primitive's up offset onto the frame-to-frame displacement, so
                    // each segment points from p0 toward p1.
                    var mRotation = VectorMath.RotationMatrixBetween(GradientPrimitive.GetUpOffset(), deltaP);
                    // Stretches the primitive along its up axis to the distance moved. For
                    // example, with an up-offset length of 2 and a move of 1, the scale is 0.5.
                    var lengthScale = deltaP.Length() / GradientPrimitive.GetUpOffset().Length();
                    // Applied left to right: it thins X and Z to 0.4 and sets the length, then
                    // rotates, then moves the base to the previous frame's position.
                    waypoints[j].World = 
                        Matrix.CreateScale(0.4f, lengthScale, 0.4f) 
                        * mRotation 
                        * Matrix.CreateTranslation(p0);

                    if (ActiveClip != null)
                    {
                        // Frames after the clip's BeginFrame, up to and including its EndFrame,
                        // count as inside the clip. The frame equal to BeginFrame stays green.
                        if (i > (ActiveClip.BeginFrame) && i <= ActiveClip.EndFrame)
                        {
                            waypoints[j].Tint = Color.Blue.ToVector4();
                            // Alpha is forced to 1 so clip segments are fully opaque.
                            waypoints[j].Tint.W = 1;
                        }
                    }
                }
            }

            // Nothing is drawn when the range gives no segment, for example a range of two frames
            // or fewer.
            if (foundPoints)
            {
                DrawLit(scene, waypoints);
            }
        }
    }
}

/// <summary>
/// Screen-space busy indicator: a ring of bars whose brightness falls off around the circle, turned
/// one bar further on each draw.
/// </summary>
public sealed class SpinnerOverlay : ShadedMesh
{
    /// <summary>
    /// Counts draws since the overlay was last disabled. It sets the ring's rotation.
    /// </summary>
    private int drawCount;
    private bool ShowCircle = true;
    public SpinnerOverlay() : base()
    {
    }

    public bool IsEnabled()
    {
        return ShowCircle;
    }

    public void SetEnabled(bool enableBlinking)
    {
        ShowCircle = enableBlinking;
        if (!enableBlinking)
        {
            // Turning the spinner off restarts the rotation at angle 0 the next time it is
            // enabled.
            drawCount = 0;
        }
    }

    protected override SkinnedVertex2[] CreateVertices()
    {
        // Used only for its length. Slice i fills vertices i * n up to (i + 1) * n, where n is the
        // number of fill vertices.
        var lineTexture = OverlayRenderer.CreateFillVertices();

        var slices = 30;
        var vertices = new SkinnedVertex2[lineTexture.Length * slices];
        for (var i = 0; i < slices; i++)
        {
            CreateVerticesSlice(vertices, i);
        }

        return vertices;
    }

    private static void CreateVerticesSlice(SkinnedVertex2[] vertices, int i)
    {
        var lineTexture = OverlayRenderer.CreateFillVertices();

        // Each slice is 2π/30, or 12 degrees, past the one before.
        var angle = i * MathHelper.Pi * 2 / 30;
        // Applied left to right: a thin tall bar is pushed 0.25 out from the centre, rotated into
        // its slot, then the whole ring is scaled by 0.3.
        var world = Matrix.CreateScale(0.02f, 0.25f, 1)
                    *Matrix.CreateTranslation(0, 0.25f, 0)
                    *Matrix.CreateRotationZ(angle)
                    *Matrix.CreateScale(0.3f);
        // All four channels, alpha included, fall linearly. Slice 0 is 1, slice 15 is 0.5, and
        // slice 29 is about 0.033.
        var color = new Vector4(1f - (float) i/30);
        var vc = new Color(color);

        for (var j = 0; j < lineTexture.Length; j++)
        {
            vertices[i*lineTexture.Length + j] = lineTexture[j];
            vertices[i*lineTexture.Length + j].Position = Vector3.Transform(lineTexture[j].Position, world);
            vertices[i*lineTexture.Length + j].Tint = vc;
        }
    }

    public override void Draw(Scene scene)
    {
        if (ShowCircle)
        {
            scene.DefaultEffect.VertexColorEnabled = IsVisible;
            scene.DefaultEffect.DiffuseColor = Tint.ToVector3();
            scene.DefaultEffect.Alpha = GetAlpha();
            scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;
            // The angle goes back 12 degrees per draw, so the fade pattern advances one bar per
            // frame and makes a full turn every 30 draws.
            var angle = -(float) drawCount*MathHelper.Pi*2/30;
            drawCount++;
            scene.DefaultEffect.World = Matrix.CreateRotationZ(angle);
            // With an identity view, the ring is drawn in screen space around the viewport centre.
            scene.DefaultEffect.View = Matrix.Identity;
            // Y is scaled by width/height, so one unit covers the same number of pixels on both
            // axes and the ring stays round.
            scene.DefaultEffect.Projection = Matrix.CreateScale(1, scene.GraphicsDevice.Viewport.AspectRatio, 1);
            DrawPasses(scene);
        }
    }
}

/// <summary>
/// Measures the mean brightness of a texture. An effect pass first shrinks it into a small render
/// target, which is then read back and averaged.
/// </summary>
public sealed class BrightnessSampler : PostProcessEffect
{
    protected EffectParameter downsampleParameter;
    protected Texture2D sampleTexture;
    protected Vector2 downsampleFactor;
    
    /// <summary>
    /// The render target is the source size divided by the effect's downSampleScale, using integer
    /// division. For example, 1280x720 with a factor of (4,4) gives 320x180. Each factor component
    /// is truncated to int, so a component below 1 becomes 0 and the division throws.
    /// </summary>
    public BrightnessSampler(GraphicsDevice graphicsDevice, SurfaceFormat surfaceFormat,
                                        int width, int height) : base(
        graphicsDevice, StringLookup.LoadString(-1634236011), surfaceFormat, width, height)
    {
        this.downsampleParameter = this.effect.Parameters[StringLookup.LoadString(-1634237601)];
        this.downsampleFactor = this.effect.Parameters["downSampleScale"].GetValueVector2();
        this.target = new RenderTarget2D(graphicsDevice, width / (int)this.downsampleFactor.X, height / (int)this.downsampleFactor.Y, 1,
            surfaceFormat, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        this.sampler = new QuadRenderer(graphicsDevice, this.target.Width, this.target.Height, 1);
        // Null until SetSource or Measure runs. The Average methods read this texture, so one of
        // those calls must come first.
        this.sampleTexture = null;
    }

    public Vector2 GetDownsampleFactor()
    {
        return downsampleFactor;
    }

    public Texture2D GetSampleTexture()
    {
        return this.sampleTexture;
    }

    private Texture2D DownsampleTexture(Texture2D pOriginalTexture)
    {
        downsampleParameter.SetValue(pOriginalTexture); 
        // Returns the downsampled texture produced from the source through the effect.
        return this.ProcessSource((TextureSurface)pOriginalTexture);
    }

    /// <summary>
    /// Downsamples the source and averages it with the method that matches the downsampled format.
    /// Any format not listed is read as Color.
    /// </summary>
    public double Measure(Texture2D pOriginalTexture)
    {
        SetSource(pOriginalTexture);

        if (sampleTexture.Format == SurfaceFormat.Single)
        {
            return AverageSingle();
        }
        if (sampleTexture.Format == SurfaceFormat.Vector4)
        {
            return AverageVector4();
        }
        if (sampleTexture.Format == SurfaceFormat.HalfVector4)
        {
            return AverageHalfVector4();
        }
        return AverageColor();
    }

    public void SetSource(Texture2D pOriginalTexture)
    {
        this.sampleTexture = DownsampleTexture(pOriginalTexture);
    }

    public double AverageColor()
    {
        // Every texel is normalised to 0 to 1. For example, one white and one black texel give 765
        // / (255 × 3 × 2) = 0.5.
        Color[] textureColor = new Color[this.sampleTexture.Width * this.sampleTexture.Height];
        this.sampleTexture.GetData<Color>(textureColor);
        double sum = 0;
        for ( var i = 0; i < textureColor.Length; ++i)
        {
            sum += textureColor[i].R;
            sum += textureColor[i].G;
            sum += textureColor[i].B;
        }

        double average = sum / (255d * 3 * textureColor.Length);
        return average;
    }
    public double AverageSingle()
    {
        var rect = new Rectangle(0, 0, this.sampleTexture.Width, this.sampleTexture.Height);
        float[] floatArray = new float[rect.Width * rect.Height];
        sampleTexture.GetData(0, rect, floatArray, 0, floatArray.Length);
        double sum = 0;
        for ( var i = 0; i < floatArray.Length; ++i)
        {
            sum += floatArray[i];
        }

        // Plain mean of the single channel, with no normalisation.
        double average = sum / floatArray.Length;
        return average;
    }

    public double AverageVector4()
    {
        var rect = new Rectangle(0, 0, this.sampleTexture.Width, this.sampleTexture.Height);
        Vector4[] floatArray = new Vector4[rect.Width * rect.Height];
        sampleTexture.GetData(0, rect, floatArray, 0, floatArray.Length);
        double redSum = 0;
        double greenSum = 0;
        double blueSum = 0;
        double alphaSum = 0;
        for ( var i = 0; i < floatArray.Length; ++i)
        {
            redSum += floatArray[i].X;
            greenSum += floatArray[i].Y;
            blueSum += floatArray[i].Z;
            alphaSum += floatArray[i].W;
            
        }

        // Only red, green and blue go into the result. It is their mean over all texels.
        double average = (redSum + greenSum + blueSum) / (3d * floatArray.Length);
        return average;
    }
    public double AverageHalfVector4()
    {
        HalfVector4[] floatArray = new HalfVector4[this.sampleTexture.Width * this.sampleTexture.Height];
        this.sampleTexture.GetData(floatArray);
        double redSum = 0;
        double greenSum = 0;
        double blueSum = 0;
        double alphaSum = 0;
        for ( var i = 0; i < floatArray.Length; ++i)
        {
            Vector4 texel = floatArray[i].ToVector4();
            redSum += texel.X;
            greenSum += texel.Y;
            blueSum += texel.Z;
            alphaSum += texel.W;
            
        }

        // Same as AverageVector4, with each half-precision texel first widened to a Vector4.
        double average = (redSum + greenSum + blueSum) / (3d * floatArray.Length);
        return average;
    }
}
