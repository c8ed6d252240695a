/*
 * Draws many copies of one skinned character, one per table cell, with a few indexed draw calls
 * instead of one per copy. The constructor loads the model and builds a skinner for the table's
 * character and a reference skinner for body shape and skin. It also prepares an instance vertex
 * buffer, a repeated index buffer and per-cell coordinate and animation-info textures. Each frame,
 * ApplyPoses turns the frames into position and normal textures for the effect; then
 * BeginCameraPass (or SetCamera), any DrawInstances calls and EndPass follow in that order. The
 * appearance flags choose the effect technique, and ApplyAppearance rebuilds colours and bone
 * scales.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using telriNor.CharacterAnimation;
using telriNor.Skinning;

/// <summary>
/// This class allows rendering multiple virtual characters with a single DrawPrimitives call.
/// </summary>
public sealed class SkinnedCharacterRenderer
{
    /// <summary>
    /// Per-vertex batch data, 20 bytes. Position is not a position: the constructor stores the
    /// normalized vertex index, the normalized instance index and the vertex colour alpha in it,
    /// and both elements are declared as texture coordinates 0 and 1.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InstanceVertex
    {
        //Vector3 = 12 b
        //Vector2 = 8 b
        [FieldOffset(0)]
        public Vector3 Position;
        [FieldOffset(12)]
        public Vector2 TexCoord;

        public static VertexElement[] Elements = new VertexElement[] 
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 1),
        };

        /// <summary>
        /// Marshal.SizeOf follows the explicit layout and gives 20 (12 for the Vector3 plus 8 for
        /// the Vector2); this is the stride used for the buffer size and the stream source.
        /// </summary>
        public static int GetVertexSize()
        {
            return System.Runtime.InteropServices.Marshal.SizeOf(typeof(InstanceVertex));
        }
    }

    //skinning
    ModelSkinner skinner;
    /// <summary>
    /// Second skinner over the same model, with a default character and no excluded bones; it feeds
    /// body shaping, the skin renderer and the bone scales copied in ApplyAppearance.
    /// </summary>
    ModelSkinner referenceSkinner;
    BodyShapeApplier bodyShapeApplier;

    //graphics
    BatchRenderingEffect effect;
    GraphicsDevice device;
    Matrix viewMatrix;
    Matrix projMatrix;

    //appearance
    public readonly DisposableBundle AppearanceColors;
    bool highlighted;
    bool outlined;
    bool highPrecision;
    bool depthOnly;

    //geometry
    SkinnedVertex[] mModelVertices;
    InstanceVertex[] skinnedBatchVertices;
    VertexBuffer mVertexBuffer;
    ushort[] mModelTriangles;
    ushort[] indexBufferSet;
    IndexBuffer mIndexBuffer;
    VertexDeclaration skinnedVertexDeclateration;
    /// <summary>
    /// Starts at 64 and is halved in the constructor until this many copies of the model fit in
    /// 16-bit indices.
    /// </summary>
    readonly int maxInstancesPerDraw = 64; //max instances per draw call with 16bit indices

    readonly int tableCellsPerRow; //how many table cells are in a row
    readonly int tableCellsPerColumn; //how many table cells in a column
    readonly int tableCount; //number of tables needed for all the cells

    //texture coordinates and layers
    Vector2[] textureCoordinates;
    Texture2D texCoordsTexture;
    Vector4[] animationInfo;
    Texture2D animationInfoTexture;

    Texture2D modelDiffuse;

    public readonly Character3D character; //common character for the whole table
    public readonly BatchSkinningFilter batchSkinning; //batch skinning on hardware

    SkinRenderer skinRenderer;
    /// <summary>
    /// Allocated with the effect's MaxLayers entries, all zero; callers fill it, and ApplyPoses
    /// sends it to the effect.
    /// </summary>
    public readonly float[] layerDepths; //depth values per layer

    PaletteTexture paletteTexture;

    /// <summary>
    /// Constructor of the class.
    /// </summary>
    /// <param name="tableCharacter">The character for the whole table.</param>
    /// <param name="tableCellsPerRow">Number of table cells per row.</param>
    /// <param name="tableCellsPerColumn">Number of table cells per column.</param>
    /// <param name="content">ContentManager object.</param>
    /// <param name="tableSize">The total number of the cells in the table.</param>
    public SkinnedCharacterRenderer(Character3D tableCharacter, int tableCellsPerRow, int tableCellsPerColumn, ContentManager content, int tableSize, string[] meshNames)
    {
        //save table sizes
        this.tableCellsPerRow = tableCellsPerRow;
        this.tableCellsPerColumn = tableCellsPerColumn;

        //load model
        Model model = content.Load<Model>("Media\\Buddy2");
        modelDiffuse = content.Load<Texture2D>("Media\\stuff");

        paletteTexture = new PaletteTexture(modelDiffuse);

        // The palette texture wraps the loaded diffuse map. The texture actually bound is the
        // mapped one it creates, and ApplyAppearance recreates it after writing colours into the
        // bundle.
        AppearanceColors = new DisposableBundle(paletteTexture);
        modelDiffuse = paletteTexture.CreateMappedTexture();

        // meshNames must have at least one entry, because its first name forms part of the
        // texture path.
        Texture2D secondDiffuse = content.Load<Texture2D>("Media\\uniform_" + meshNames[0]+"_DIFFUSE");

        // Excluded bones are marked before the character is built; the reference skinner skips
        // this step.
        skinner = new ModelSkinner(model, meshNames, secondDiffuse);
        skinner.MarkExcludedBones();
        skinner.BuildCharacter();

        character = tableCharacter;
        // Without a table character, the skinner's own character is used.
        if (character == null)
        {
            character = skinner.GetCharacter();
        }

        referenceSkinner = new ModelSkinner(model, meshNames, secondDiffuse);
        referenceSkinner.BuildCharacter();
        referenceSkinner.GetCharacter().InitDefaultCharacter();
        bodyShapeApplier = new BodyShapeApplier(referenceSkinner.GetCharacter());

        //init the graphics state
        effect = new BatchRenderingEffect(content.Load<Effect>("Media\\BatchRendering"));
        device = effect.GraphicsDevice;

        //batch rendering settings
        effect.KinectFarPlaneDistance.SetValue(6.0f);
        effect.KinectNearPlaneDistance.SetValue(0.5f);

        SetAmbientLight(0.5f);

        viewMatrix = Matrix.CreateLookAt(new Vector3(0.0f, 0.0f, -4.0f), Vector3.Zero, Vector3.Up);
        projMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 4.0f / 3.0f, 0.1f, 100.0f);

        //vertices
        mModelVertices = skinner.BuildSkinnedVertices();

        // One InstanceVertex per model vertex per cell: 1000 model vertices and 16 cells give
        // 16000 vertices, or 320000 bytes.
        mVertexBuffer = new VertexBuffer(device, mModelVertices.Length * tableSize * InstanceVertex.GetVertexSize(), BufferUsage.WriteOnly);
        skinnedVertexDeclateration = new VertexDeclaration(device, InstanceVertex.Elements);

        //fill vertex array
        skinnedBatchVertices = new InstanceVertex[mModelVertices.Length * tableSize];

        List<Color> cols = new List<Color>();

        for (int q = 0; q < tableSize; q++)
        {
            // Instance q owns vertices q*N to q*N+N-1, where N is the model's vertex count;
            // DrawInstances relies on this order.
            int index = q * mModelVertices.Length;

            for (int i = 0; i < mModelVertices.Length; i++)
            {
                //fill shared constant values
                if (!cols.Contains(mModelVertices[i].Color))
                    cols.Add(mModelVertices[i].Color);

                // X identifies the model vertex and Y the instance, both through
                // PostProcessEffect.ToNormalized; Z is the colour's alpha byte, 0 to 255, stored
                // as a float.
                skinnedBatchVertices[index + i].Position.X = PostProcessEffect.ToNormalized(i, mModelVertices.Length);
                skinnedBatchVertices[index + i].Position.Y = PostProcessEffect.ToNormalized(q, tableSize);
                skinnedBatchVertices[index + i].Position.Z = mModelVertices[i].Color.A;

                skinnedBatchVertices[index + i].TexCoord = mModelVertices[i].TextureCoordinate;
            }
        }

        mVertexBuffer.SetData(skinnedBatchVertices);

        //create texture with coordinates
        textureCoordinates = new Vector2[tableSize];

        //compute the number of dependent tables
        tableCount = tableSize / (tableCellsPerRow * tableCellsPerColumn);
        // Ceiling of tableSize over cells per table: 10 instances in 3x2 tables give 10/6 = 1 with
        // remainder 4, so 2 tables.
        if (tableSize % (tableCellsPerRow * tableCellsPerColumn) > 0) tableCount++;

        int maxLayers = effect.MaxLayers.GetValue();
        layerDepths = new float[maxLayers];

        // c numbers instances across all tables, while x and y restart for each table, so instance
        // c and instance c plus cells-per-table get the same cell position.
        int c = 0;
        for (int t = 0; t < tableCount; t++)
        {
            for (int y = 0; y < tableCellsPerColumn; y++)
            {
                for (int x = 0; x < tableCellsPerRow; x++)
                {
                    if (c < tableSize)
                    {
                        Vector2 coord;

                        // Cell centre in clip space, with Y pointing up: with 4 cells per row, x =
                        // 0 gives 0.25 - 1 = -0.75 and x = 3 gives 1.75 - 1 = 0.75; with 2 cells
                        // per column, y = 0 gives 1 - 0.5 = 0.5.
                        coord.X = (2.0f * (0.5f + (float)x)) / (float)tableCellsPerRow - 1.0f;
                        coord.Y = 1.0f - (2.0f * (0.5f + (float)y)) / (float)tableCellsPerColumn;

                        textureCoordinates[c] = coord;

                        c++;
                    }
                }
            }
        }

        // A texture one texel wide with one texel per instance, bound as the effect's cell
        // coordinate texture.
        texCoordsTexture = new Texture2D(device, 1, tableSize, 1, TextureUsage.None, SurfaceFormat.Vector2);
        texCoordsTexture.SetData<Vector2>(textureCoordinates);

        effect.CellCoordsTexture.SetTexture(texCoordsTexture);

        //init animation info array
        animationInfo = new Vector4[tableSize];

        // Every instance starts with (0, 0, 1, 1); SetUvShiftTexture can replace the whole texture
        // later.
        for (int i = 0; i < tableSize; i++)
        {
            //init the array
            Vector4 info;

            info.X = 0.0f;
            info.Y = 0.0f;
            info.Z = 1.0f;
            info.W = 1.0f;

            animationInfo[i] = info;
        }

        animationInfoTexture = new Texture2D(device, 1, tableSize, 1, TextureUsage.None, SurfaceFormat.Vector4);
        animationInfoTexture.SetData<Vector4>(animationInfo);

        //set the effect parameter
        effect.UVShiftTexture.SetTexture(animationInfoTexture);

        //initialize texture for diffuse map
        effect.DiffuseTexture.SetTexture(modelDiffuse);

        //init index buffer
        mModelTriangles = skinner.GetIndices();

        // Keeps vertex count times copies at or below 65536: a 1500-vertex model gives 96000 for
        // 64 copies, so the count drops to 32 (48000).
        while (mModelVertices.Length * maxInstancesPerDraw > System.Math.Pow(2, 16))
            maxInstancesPerDraw /= 2;

        indexBufferSet = new ushort[mModelTriangles.Length * maxInstancesPerDraw];

        // Repeats the triangle list once per copy, shifting each copy's indices by j times the
        // model's vertex count, so copy 2 of a 1500-vertex model adds 3000.
        for (ushort j = 0; j < maxInstancesPerDraw; j++)
        {
            int triIndex = j * mModelTriangles.Length;
            ushort vertInd = (ushort)(j * (ushort)mModelVertices.Length);

            for (int i = 0; i < mModelTriangles.Length; i++)
            {
                indexBufferSet[triIndex + i] = (ushort)(vertInd + mModelTriangles[i]);
            }
        }

        mIndexBuffer = new IndexBuffer(device, indexBufferSet.Length * sizeof(ushort), BufferUsage.None, IndexElementSize.SixteenBits);
        mIndexBuffer.SetData<ushort>(indexBufferSet);

        batchSkinning = new BatchSkinningFilter(device, character, skinner, tableSize);

        // Size of one cell relative to the whole grid, for example 0.25 by 0.5 in a 4x2 table.
        effect.CellScale.SetValue(new Vector2(1.0f / tableCellsPerRow, 1.0f / tableCellsPerColumn));

        skinRenderer = new SkinRenderer(device, referenceSkinner.GetCharacter(), referenceSkinner);

        // Setting both flags runs UpdateTechnique and picks the main technique. RenderShadowPass
        // then renders the skin once, so batch skinning has its textures before the first
        // ApplyPoses.
        SetHighlighted(false);
        SetOutlined(false);
        RenderShadowPass();
    }

    public float GetAlpha()
    {
        return effect.Alpha.GetValue();
    }

    public void SetAlpha(float alpha)
    {
        effect.Alpha.SetValue(alpha);
    }

    public Vector3 GetLightPosition()
    {
        return effect.LightPosition.GetValue();
    }

    public void SetLightPosition(Vector3 position)
    {
        effect.LightPosition.SetValue(position);
    }

    /// <summary>
    /// Reads only the red channel, which SetAmbientLight makes equal to green and blue; after the
    /// round trip through Color the value is quantized to steps of 1/255.
    /// </summary>
    public float GetAmbientBrightness()
    {
        return effect.AmbientLightColor.GetColor().ToVector4().X;
    }

    public void SetAmbientLight(float brightness)
    {
        effect.AmbientLightColor.SetColor(new Color(new Vector4(brightness, brightness, brightness, 1.0f)));
        // Diffuse gets the remainder, so ambient plus diffuse is 1: brightness 0.3 gives diffuse
        // 0.7.
        float diffuse = 1.0f - brightness;
        effect.DiffuseLightColor.SetColor(new Color(new Vector4(diffuse, diffuse, diffuse, 1.0f)));
    }

    public Texture2D GetBackgroundTexture()
    {
        return effect.BackgroundTexture.GetTexture();
    }

    public void SetBackgroundTexture(Texture2D texture)
    {
        effect.BackgroundTexture.SetTexture(texture);
    }

    public Texture2D GetForegroundTexture()
    {
        return effect.ForegroundTexture.GetTexture();
    }

    public void SetForegroundTexture(Texture2D texture)
    {
        effect.ForegroundTexture.SetTexture(texture);
    }

    public bool GetHighlighted()
    {
        return highlighted;
    }

    public void SetHighlighted(bool value)
    {
        highlighted = value;
        UpdateTechnique();
    }

    public bool GetOutlined()
    {
        return outlined;
    }

    public void SetOutlined(bool value)
    {
        outlined = value;
        UpdateTechnique();
    }

    public bool GetHighPrecision()
    {
        return highPrecision;
    }

    public void SetHighPrecision(bool value)
    {
        highPrecision = value;
        UpdateTechnique();
    }

    public bool GetDepthOnly()
    {
        return depthOnly;
    }

    public void SetDepthOnly(bool value)
    {
        depthOnly = value;
        UpdateTechnique();
    }

    public void RenderShadowPass()
    {
        // Viewport, depth-stencil buffer and alpha blending are saved before skin rendering and
        // restored after it; depth buffering and multisampling are then switched on, whatever they
        // were before.
        bool alphaBlend = device.RenderState.AlphaBlendEnable;
        Viewport viewport = device.Viewport;
        DepthStencilBuffer depthBuffer = device.DepthStencilBuffer;

        // The skin has to be rendered before its two textures are handed to batch skinning.
        skinRenderer.RenderSkin();
        batchSkinning.UploadAdjustedJointOffsets();
        batchSkinning.Set(skinRenderer.GetTarget().GetTexture(), skinRenderer.renderTarget.GetTexture());

        device.Viewport = viewport;
        device.DepthStencilBuffer = depthBuffer;
        device.RenderState.AlphaBlendEnable = alphaBlend;
        device.RenderState.DepthBufferEnable = true;
        device.RenderState.MultiSampleAntiAlias = true;
    }

    /// <summary>
    /// Outlined picks an XOR technique, with depth-only taking precedence over high precision.
    /// Otherwise the main technique or its depth variant is used, and high precision has no effect.
    /// Normals are computed only when not depth-only.
    /// </summary>
    private void UpdateTechnique()
    {
        if (outlined)
        {
            if (depthOnly)
            {
                effect.CurrentTechnique = effect.XORTechniqueZ;
                batchSkinning.EnableNormals = false;
                return;
            }

            if (highPrecision)
            {
                effect.CurrentTechnique = effect.XORTechnique_FP;
                batchSkinning.EnableNormals = true;
                return;
            }

            effect.CurrentTechnique = effect.XORTechnique;
            batchSkinning.EnableNormals = true;
            return;
        }

        effect.CurrentTechnique = depthOnly ? effect.MainTechniqueZ : effect.MainTechnique;
        batchSkinning.EnableNormals = !depthOnly;
    }

    /// <summary>
    /// Transforms all frames in the batch skinning filter, then binds its position and normal
    /// textures and the layer depths; call this before the camera pass that draws them.
    /// </summary>
    public void ApplyPoses(AnimationFrame[] frames)
    {
        batchSkinning.Transform(frames);
        effect.PositionsTexture.SetTexture(batchSkinning.GetTarget().GetTexture());
        effect.NormalsTexture.SetTexture(batchSkinning.GetTransformedNormals());
        effect.LayerDepth.SetValue(layerDepths);
    }

    public void SetUvShiftTexture(Texture2D texture)
    {
        effect.UVShiftTexture.SetTexture(texture);
    }

    /// <summary>
    /// Single-camera shortcut that starts a pass as camera 0 of 1, so EndPass must still follow.
    /// </summary>
    public void SetCamera(Matrix view, Matrix projection, Vector3 cameraPosition, Vector3 cameraDirection)
    {
        BeginCameraPass(view, projection, cameraPosition, cameraDirection, 0, 1);
    }

    /// <summary>
    /// Sets the camera parameters, begins the effect and its first pass, and binds the vertex
    /// declaration, index buffer and instance vertex buffer. DrawInstances draws with these
    /// bindings, and EndPass ends the pass and clears them.
    /// </summary>
    public void BeginCameraPass(Matrix view, Matrix projection, Vector3 cameraPosition, Vector3 cameraDirection, int cameraIndex, int cameraCount)
    {
        viewMatrix = view;
        projMatrix = projection;

        effect.ViewProjection.SetMatrix(viewMatrix * projMatrix);
        effect.CameraPosition.SetValue(cameraPosition);
        effect.CameraDirection.SetValue(cameraDirection);
        effect.CameraCoord.SetValue(PostProcessEffect.ToNormalized(cameraIndex, cameraCount));
        effect.DiffuseTexture.SetTexture(modelDiffuse);

        Viewport viewport = device.Viewport;
        // The integer division happens before the conversion to float, so 650 pixels over 4 cells
        // gives 162. The clip inset is half a pixel in cell units, for example 0.5/160 = 0.003125
        // for a 640-wide viewport with 4 cells.
        float cellWidth = viewport.Width / tableCellsPerRow;
        float cellHeight = device.Viewport.Height / tableCellsPerColumn;
        Vector2 clip = new Vector2(0.5f / cellWidth, 0.5f / cellHeight);

        effect.LeftTopClip.SetValue(clip);
        effect.RightBottomClip.SetValue(Vector2.One - clip);

        // SaveStateMode.None means ending the effect will not restore device state that it
        // changed.
        effect.Begin(SaveStateMode.None);
        effect.CurrentTechnique.Passes[0].Begin();

        device.VertexDeclaration = skinnedVertexDeclateration;
        device.Indices = mIndexBuffer;
        device.Vertices[0].SetSource(mVertexBuffer, 0, InstanceVertex.GetVertexSize());
    }

    /// <summary>
    /// Changes camera values inside a pass that has already begun, which is why CommitChanges is
    /// needed. Unlike BeginCameraPass, it leaves the stored matrices and the clip values unchanged.
    /// </summary>
    public void ApplyCameraParameters(Matrix view, Matrix projection, Vector3 cameraPosition, Vector3 cameraDirection, int cameraIndex, int cameraCount)
    {
        effect.ViewProjection.SetMatrix(view * projection);
        effect.CameraPosition.SetValue(cameraPosition);
        effect.CameraDirection.SetValue(cameraDirection);
        effect.CameraCoord.SetValue(PostProcessEffect.ToNormalized(cameraIndex, cameraCount));
        effect.CommitChanges();
    }

    public void DrawInstances(int firstInstance, int instanceCount)
    {
        int batchSize = maxInstancesPerDraw;
        // Splits the range into draws of at most maxInstancesPerDraw: 150 instances at 64 per draw
        // give 3 draws of 64, 64 and 22.
        int batches = (int)System.Math.Ceiling((double)instanceCount / (double)batchSize);

        for (int i = 0; i < batches; i++)
        {
            int start = firstInstance + batchSize * i;
            int count = System.Math.Min(batchSize, instanceCount - batchSize * i);

            if (count > 0)
            {
                // A base vertex of N times start makes the repeated index copies 0 to count-1
                // address instances start to start+count-1 in the vertex buffer.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, mModelVertices.Length * start, 0,
                    skinner.GetVertexCount() * count, 0, skinner.GetPrimitiveCount() * count);
            }
        }
    }

    public void EndPass()
    {
        effect.CurrentTechnique.Passes[0].End();
        effect.End();

        device.VertexDeclaration = null;
        device.Indices = null;
        device.Vertices[0].SetSource(null, 0, 0);
    }

    public void ApplyAppearance(ActorAppearance appearance)
    {
        // Seven colour layers and three surface progress values are written, then DisposeAll is
        // called on the bundle before the mapped texture is recreated below.
        AppearanceColors.layer0.SetColor(appearance.HandsColor);
        AppearanceColors.layer1.SetColor(appearance.HeadColor);
        AppearanceColors.layer2.SetColor(appearance.ShirtColor);
        AppearanceColors.layer3.SetColor(appearance.PantsColor);
        AppearanceColors.layer4.SetColor(appearance.ShoesColor);
        AppearanceColors.layer5.SetColor(appearance.HairColor);
        AppearanceColors.layer6.SetColor(appearance.ArmsColor);
        AppearanceColors.surface0.SetProgress(appearance.ShirtLength);
        AppearanceColors.surface1.SetProgress(appearance.ShortSleeveLength);
        AppearanceColors.surface2.SetProgress(appearance.LongSleeveLength);
        AppearanceColors.DisposeAll();

        // Body shape goes to the reference character, whose bone scales are then copied by bone
        // name onto the table character; this relies on each table bone name being found there.
        bodyShapeApplier.ApplyAppearance(appearance);

        for (int i = 0; i < character.Bones.Count; i++)
        {
            int boneIndex = referenceSkinner.GetCharacter().BoneIndex(character.Bones[i].Name);
            character.Bones[i].LocalScale = referenceSkinner.GetCharacter().Bones[boneIndex].LocalScale;
        }

        character.Height = appearance.Height;

        // Rebuilds the palette-mapped diffuse from the new colours and rebinds it to the effect.
        modelDiffuse = paletteTexture.CreateMappedTexture();
        effect.DiffuseTexture.SetTexture(modelDiffuse);
    }
}
