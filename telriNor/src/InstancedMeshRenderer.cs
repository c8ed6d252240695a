/*
 * Draws many copies of one mesh in a few draw calls using hardware instancing. Initialize builds
 * static vertex and index buffers and a per-instance buffer, and extends the mesh's vertex
 * declaration with a second stream that carries each instance's data. DrawLit and DrawUnlit pass
 * an InstanceData array to Draw, which splits it into batches that fit the instance buffer and
 * calls DrawBatch for each one. DrawBatch sets the effect parameters, binds both streams with
 * instancing frequencies, issues one indexed draw and then resets the streams. Initialize must run
 * before any draw, because the effect and every buffer are created there.
 */
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public abstract class InstancedMeshRenderer : ShadedMesh {
    private Effect mEffect;
    private VertexBuffer mVertexBuffer;
    private IndexBuffer mIndexBuffer;
    private DynamicVertexBuffer mInstanceBuffer;
    private int[] mIndices;

    public override void Initialize(Scene scene) {
        base.Initialize(scene);
        // The indices run from 0 to the vertex count minus one, so the index buffer walks the
        // vertices in order as a triangle list.
        this.mIndices = new int[this.vertices.Length];
        for (int i = 0; i < this.mIndices.Length; i++) {
            this.mIndices[i] = i;
        }
        this.mEffect = scene.Content.Load<Effect>(StringLookup.LoadString(-1634224018));

        // The five added elements come from stream 1 at offsets 0, 16, 32, 48 and 64, each a
        // Vector4 texture coordinate with usage indices 1 to 5. Together they span 80 bytes, the
        // size of InstanceData: the four rows of World fill indices 1 to 4 and Tint fills index 5.
        VertexElement[] baseElements = this.vertexDeclaration.GetVertexElements();
        VertexElement[] elements = new VertexElement[baseElements.Length + 5];
        baseElements.CopyTo(elements, 0);
        elements[elements.Length - 5] = this.CreateInstanceElement(1);
        elements[elements.Length - 4] = this.CreateInstanceElement(2);
        elements[elements.Length - 3] = this.CreateInstanceElement(3);
        elements[elements.Length - 2] = this.CreateInstanceElement(4);
        elements[elements.Length - 1] = this.CreateInstanceElement(5);
        this.vertexDeclaration.Dispose();
        this.vertexDeclaration = new VertexDeclaration(scene.GraphicsDevice, elements);

        // The size is in bytes, four for each 32-bit index.
        this.mIndexBuffer = new IndexBuffer(scene.GraphicsDevice, this.mIndices.Length * 4, BufferUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
        this.mIndexBuffer.SetData<int>(this.mIndices);
        this.mVertexBuffer = new VertexBuffer(scene.GraphicsDevice, this.vertices.Length * 36, BufferUsage.WriteOnly);
        this.mVertexBuffer.SetData<SkinnedVertex2>(this.vertices);
        // 655360 bytes holds 8192 instances of 80 bytes each, which is the batch size Draw uses,
        // so a full batch always fits.
        this.mInstanceBuffer = new DynamicVertexBuffer(scene.GraphicsDevice, 655360, BufferUsage.WriteOnly);
    }

    private VertexElement CreateInstanceElement(byte usageIndex) {
        short stream = 1;
        short offset = (short)((usageIndex - 1) * 16);
        return new VertexElement(stream, offset, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, usageIndex);
    }

    public void DrawLit(Scene scene, InstanceData[] instances) {
        this.Draw(scene, instances, false);
    }

    public void DrawUnlit(Scene scene, InstanceData[] instances) {
        this.Draw(scene, instances, true);
    }

    private void Draw(Scene scene, InstanceData[] instances, bool unlit) {
        if (instances.Length > 0) {
            // For example, 20000 instances give two full batches of 8192, then a remainder of 3616
            // starting at index 16384. An empty array draws nothing.
            int batches = instances.Length / 8192;
            for (int i = 0; i < batches; i++) {
                // Each upload uses Discard, so the buffer's previous contents are dropped rather
                // than kept.
                this.mInstanceBuffer.SetData<InstanceData>(instances, i * 8192, 8192, SetDataOptions.Discard);
                this.DrawBatch(scene, 8192, unlit);
            }
            int remainder = instances.Length % 8192;
            if (remainder > 0) {
                this.mInstanceBuffer.SetData<InstanceData>(instances, instances.Length - remainder, remainder, SetDataOptions.Discard);
                this.DrawBatch(scene, remainder, unlit);
            }
        }
    }

    private void DrawBatch(Scene scene, int count, bool unlit) {
        this.mEffect.Parameters[StringLookup.LoadString(-1634224057)].SetValue(this.GetTransform() * scene.View * scene.Projection);
        this.mEffect.Parameters[StringLookup.LoadString(-1634224045)].SetValue(this.GetTransform());
        // This is the inverse transpose of the world matrix, the usual matrix for transforming
        // normals.
        this.mEffect.Parameters[StringLookup.LoadString(-1634223961)].SetValue(Matrix.Transpose(Matrix.Invert(this.GetTransform())));
        this.mEffect.Parameters[StringLookup.LoadString(-1634223941)].SetValue(Matrix.Invert(scene.View));
        this.mEffect.Parameters[StringLookup.LoadString(-1634223991)].SetValue(new Vector4(this.Tint.ToVector3(), this.GetAlpha()));
        if (unlit) {
            // Unlit drawing forces the lighting flag off and skips the light parameters, which
            // keep whatever values the effect last held.
            this.mEffect.Parameters[StringLookup.LoadString(-1634223901)].SetValue(false);
        }
        else {
            this.mEffect.Parameters[StringLookup.LoadString(-1634223901)].SetValue(this.lightingEnabled);
            this.mEffect.Parameters[StringLookup.LoadString(-1634223875)].SetValue(scene.Light.Position);
            // The two colours split the ambient intensity. With 0.3, the first gets 0.7 in each
            // channel and the second gets 0.3, both with alpha 1.
            this.mEffect.Parameters[StringLookup.LoadString(-1634223924)].SetValue(new Vector4(new Vector3(1f - scene.Light.AmbientLightIntencity), 1f));
            this.mEffect.Parameters[StringLookup.LoadString(-1634223907)].SetValue(new Vector4(new Vector3(scene.Light.AmbientLightIntencity), 1f));
            this.mEffect.Parameters[StringLookup.LoadString(-1634223320)].SetValue(0.1f);
        }
        this.mEffect.Begin(SaveStateMode.SaveState);
        scene.GraphicsDevice.RenderState.CullMode = this.cullMode;
        scene.GraphicsDevice.RenderState.FillMode = this.fillMode;
        scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;
        // Only pass 0 of the current technique is drawn.
        this.mEffect.CurrentTechnique.Passes[0].Begin();

        VertexStreamCollection streams = scene.GraphicsDevice.Vertices;
        scene.GraphicsDevice.VertexDeclaration = this.vertexDeclaration;
        scene.GraphicsDevice.Indices = this.mIndexBuffer;
        streams[0].SetSource(this.mVertexBuffer, 0, 36);
        // Stream 0 repeats the mesh geometry count times while stream 1 advances one 80-byte
        // InstanceData per instance, so a single call draws the whole batch.
        streams[0].SetFrequencyOfIndexData(count);
        streams[1].SetSource(this.mInstanceBuffer, 0, 80);
        streams[1].SetFrequencyOfInstanceData(1);
        // The primitive count is the index count divided by three, as a triangle list needs.
        scene.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.vertices.Length, 0, this.mIndices.Length / 3);

        this.mEffect.CurrentTechnique.Passes[0].End();
        this.mEffect.End();
        // The streams are unbound and their frequencies reset to 1, so later non-instanced draws
        // on the device read vertices normally.
        streams[0].SetSource(null, 0, 0);
        streams[0].SetFrequency(1);
        streams[1].SetSource(null, 0, 0);
        streams[1].SetFrequency(1);
    }

    /// <summary>
    /// This layout must stay 80 bytes in this field order, to match the stream 1 stride of 80 and
    /// the texture coordinate elements built in Initialize.
    /// </summary>
    public struct InstanceData {
        public Matrix World;
        public Vector4 Tint;
    }
}
