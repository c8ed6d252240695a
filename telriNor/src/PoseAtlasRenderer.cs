/*
 * Runs a GPU pass that, for a character pose and several cameras, writes Vector4 records that
 * ComputeRectangles turns into screen rectangles. The constructor sizes the render target at
 * sensorCount times entriesPerSensor columns by width times height rows, and uploads normalized
 * bone indices for ten body points. It also builds a lookup texture giving the output slots each
 * texel covers, and a one-row texture naming each column's sensor. Render sets the per-call camera
 * and frame parameters and processes the source; ComputeRectangles then reads the target back and
 * scales it by the resolution Render set.
 */
using System;
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using telriNor.Optics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PoseAtlasRenderer : PostProcessEffect
{
    #region Fields and properties
    private Character3D character;
    private int actualMaxCount;
    private readonly int canvasWidth;
    private readonly int canvasHeight;
    /// <summary>
    /// Columns per sensor, from getNewWidth: enough that width*height*4 slots per column cover
    /// maxCount.
    /// </summary>
    private readonly int entriesPerSensor;
    private readonly int sensorCount;
    private EffectParameter sourceParameter;
    private EffectParameter viewProjectionsParameter;
    private EffectParameter positionsParameter;
    private EffectParameter resolutionParameter;
    private EffectParameter unitHeightParameter;
    private EffectParameter personWidthParameter;
    private EffectParameter frameIndexParameter;
    private Matrix[] viewProjections;
    private Vector3[] sensorPositions;
    private float[] effectorIndices;
    private Texture2D texIndicesTexture;
    private Vector4[] texIndices;
    private Texture2D sensorIndicesTexture;
    private float[] sensorIndices;
    private Vector4[] rectangleData;
    private Rectangle[] rectangles;
    #endregion

    public PoseAtlasRenderer(int width, int height, GraphicsDevice graphics, int maxCount, Character3D character, int sensorCount)
        : base(graphics, StringLookup.LoadString(-1634229694), SurfaceFormat.Vector4, (sensorCount * getNewWidth(width, height, maxCount)), width * height)
    {
        this.character = character;

        canvasWidth = width;
        canvasHeight = height;
        actualMaxCount = maxCount;
        entriesPerSensor = getNewWidth(width, height, maxCount);
        this.sensorCount = sensorCount;

        effect.Parameters[StringLookup.LoadString(-1634229597)].GetValueInt32();
        viewProjections = new Matrix[sensorCount];
        sensorPositions = new Vector3[sensorCount];

        // Ten end effectors in a fixed order that the shader parameter receives. Hands, feet and
        // head are taken as the first child of forearm, shin and neck, and each index is
        // normalized by the bone count.
        effectorIndices = new float[10];
        {
            int index = 0;
            effectorIndices[index++] = createIndex(character.Root.Index); // Hip
            effectorIndices[index++] = createIndex(character.Neck.Children[0].Index); // Head
            effectorIndices[index++] = createIndex(character.LForearm.Children[0].Index); // LHand
            effectorIndices[index++] = createIndex(character.RForearm.Children[0].Index); // RHand
            effectorIndices[index++] = createIndex(character.LShin.Children[0].Index); // LFoot
            effectorIndices[index++] = createIndex(character.RShin.Children[0].Index); // RFoot
            effectorIndices[index++] = createIndex(character.LForearm.Index); // LElbow
            effectorIndices[index++] = createIndex(character.RForearm.Index); // RElbow
            effectorIndices[index++] = createIndex(character.LShin.Index); // LKnee
            effectorIndices[index++] = createIndex(character.RShin.Index); // RKnee
        }
        effect.Parameters[StringLookup.LoadString(-1634229584)].SetValue(effectorIndices);
        effect.Parameters[StringLookup.LoadString(-1634229618)].SetValue(sensorCount);
        effect.Parameters[StringLookup.LoadString(-1634234668)].SetValue(width);
        effect.Parameters[StringLookup.LoadString(-1634236122)].SetValue(height);
        effect.Parameters[StringLookup.LoadString(-1634229603)].SetValue(entriesPerSensor);
        effect.Parameters[StringLookup.LoadString(-1634229526)].GetValueInt32();

        personWidthParameter = effect.Parameters[StringLookup.LoadString(-1634229562)];
        positionsParameter = effect.Parameters[StringLookup.LoadString(-1634229560)];
        sourceParameter = effect.Parameters[StringLookup.LoadString(-1634226910)];
        resolutionParameter = effect.Parameters[StringLookup.LoadString(-1634226940)];
        unitHeightParameter = effect.Parameters[StringLookup.LoadString(-1634226923)];
        viewProjectionsParameter = effect.Parameters[StringLookup.LoadString(-1634226826)];
        frameIndexParameter = effect.Parameters[StringLookup.LoadString(-1634226880)];
        rectangleData = new Vector4[GetTarget().Height * GetTarget().Width];
        rectangles = new Rectangle[rectangleData.Length];
        // Same size as the render target. Texel (column i*entriesPerSensor+j, row k) stores in
        // component c the normalized slot number j*4*width*height + c*width*height + k, for c from
        // 0 to 3, repeated for every sensor i.
        texIndicesTexture = new Texture2D(graphics, (sensorCount * entriesPerSensor), width * height, 1, TextureUsage.None, SurfaceFormat.Vector4);
        texIndices = new Vector4[texIndicesTexture.Height * texIndicesTexture.Width];
        sensorIndices = new float[texIndicesTexture.Width];
        for (int i = 0; i < sensorCount; i++)
        {
            for (int j = 0; j < entriesPerSensor; j++)
            {
                for (int k = 0; k < width * height; k++)
                {
                    // Row-major index with a row stride of sensorCount*entriesPerSensor.
                    int arrayIndex = (sensorCount * entriesPerSensor) * k + i * entriesPerSensor + j;
                    texIndices[arrayIndex].X = getUvNumber(0, j * 4 * width * height + k);
                    texIndices[arrayIndex].Y = getUvNumber(1, j * 4 * width * height + k);
                    texIndices[arrayIndex].Z = getUvNumber(2, j * 4 * width * height + k);
                    texIndices[arrayIndex].W = getUvNumber(3, j * 4 * width * height + k);
                    // Marks column i*entriesPerSensor+j as belonging to sensor i; this is uploaded
                    // below as a single-row float texture.
                    sensorIndices[i * entriesPerSensor + j] = i;
                }
            }
        }
        texIndicesTexture.SetData(texIndices);

        sensorIndicesTexture = new Texture2D(graphics, sensorCount * entriesPerSensor, 1, 1, TextureUsage.None, SurfaceFormat.Single);
        sensorIndicesTexture.SetData(sensorIndices);
        effect.Parameters[StringLookup.LoadString(-1634226856)].SetValue(texIndicesTexture);
        effect.Parameters[StringLookup.LoadString(-1634226756)].SetValue(sensorIndicesTexture);
    }

    /// <summary>
    /// Slots at or beyond maxCount get -1 as a marker. With width = height = 4 and maxCount 100,
    /// column 1, row 3 gives 99 for component 2, which is normalized, and 115 for component 3,
    /// which becomes -1.
    /// </summary>
    private float getUvNumber(int xy, int slot)
    {
        int absoluteTargetIndex = xy * canvasWidth * canvasHeight + slot;
        return absoluteTargetIndex < actualMaxCount ? PostProcessEffect.ToNormalized(absoluteTargetIndex, actualMaxCount) : -1.0f;
    }

    /// <summary>
    /// For width = height = 4 and 100 slots: 100 / 64 = 1.5625, rounded up to 2 columns per sensor.
    /// </summary>
    private static int getNewWidth(int width, int height, int sensorRenderTargetCount)
    {
        return (int)Math.Ceiling((double)(sensorRenderTargetCount / (float)(width * height * 4)));
    }

    /// <summary>
    /// 80% of the left shin offset length, so a shin of 0.5 gives 0.4; Render uses it for both
    /// components of the person width parameter.
    /// </summary>
    public static float ComputeScale(Character3D character)
    {
        return character.LShin.Offset.Length() * 0.8f;
    }

    private float createIndex(int index)
    {
        return PostProcessEffect.ToNormalized(index, character.Bones.Count);
    }

    /// <summary>
    /// Normalizes a column and row pair over the full width of sensorCount*entriesPerSensor
    /// columns.
    /// </summary>
    public float GetWrappedIndex(int x, int y)
    {
        return PostProcessEffect.ToNormalized(y * entriesPerSensor + x, (sensorCount * entriesPerSensor));
    }

    public Texture2D Render(Texture2D source, List<Camera> cameras, int pass)
    {

        float ikRoleSphereSizeInMeters = ComputeScale(character);

        #region Set parameters
        personWidthParameter.SetValue(new Vector2(ikRoleSphereSizeInMeters, ikRoleSphereSizeInMeters));
        sourceParameter.SetValue(source);
        // The pass number is normalized by maxCount, so pass 5 of 100 gives 0.05.
        float frameIndex = (float)pass / (float)actualMaxCount;
        frameIndexParameter.SetValue(frameIndex);
        // cameras.Count must not exceed sensorCount, since the arrays are sized to it; slots for
        // absent cameras keep their earlier values. Resolution and unit height are read from
        // cameras[0] only, so at least one camera is required.
        for (int i = 0; i < cameras.Count; i++)
        {
            // With XNA row vectors, View*Projection applies the view transform first.
            viewProjections[i] = cameras[i].View * cameras[i].Projection;
            sensorPositions[i] = cameras[i].Position;
        }
        viewProjectionsParameter.SetValue(viewProjections);
        positionsParameter.SetValue(sensorPositions);
        resolutionParameter.SetValue(new Vector2(cameras[0].ResolutionWidth, cameras[0].ResolutionHeight));
        unitHeightParameter.SetValue(cameras[0].UnitHeightAtUnitDistance);
        #endregion

        // The source must be a TextureSurface, or the cast throws InvalidCastException.
        return ProcessSource((TextureSurface)source);
    }

    /// <summary>
    /// Reads the whole target back into the reused rectangleData array and returns the same
    /// Rectangle array on each call, so callers see it overwritten by the next call. Uses the
    /// resolution set by the last Render.
    /// </summary>
    public Rectangle[] ComputeRectangles()
    {
        // Get data
        GetTarget().GetTexture().GetData(rectangleData);
        Vector2 sizeInPixels = resolutionParameter.GetValueVector2();
        // Convert uv coordinates into screen rectangle coordinates
        for (int i = 0; i < rectangleData.Length; i++)
        {
            int rectLeft = (int)(sizeInPixels.X * rectangleData[i].X);
            int rectBottom = (int)(sizeInPixels.Y * rectangleData[i].Y);
            int rectRight = (int)(sizeInPixels.X * rectangleData[i].Z);
            int rectTop = (int)(sizeInPixels.Y * rectangleData[i].W);
            // X and Z are horizontal, Y is the bottom and W the top edge in uv. At 640x480, (0.25,
            // 0.5, 0.5, 0.25) gives left 160, bottom 240, right 320, top 120, so a 160x120
            // rectangle at (160,120).
            rectangles[i] = new Rectangle(rectLeft, rectTop, rectRight - rectLeft, rectBottom - rectTop);
        }
        return rectangles;
    }
}
