/*
 * Draws textured rectangles, given in pixel coordinates, as triangle lists on an XNA graphics
 * device. The constructor fills a CPU vertex array with four corners per quad and builds an index
 * list of two triangles per quad. CreateBuffers then uploads both arrays to GPU buffers, and
 * DrawQuads draws the first n quads from those buffers. BuildQuad and FillQuad rewrite quads in
 * the CPU array only, so DrawQuads shows their changes only after CreateBuffers runs again.
 * DrawWithViewport works differently: it rewrites quad 0 and draws it straight from the array,
 * measured against the current viewport.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class QuadRenderer {
	private int viewW, viewH;
	protected VertexPositionTextureIndex[] Vertices;
	protected VertexBuffer QuadVertexBuffer;
	protected int[] TriangleIndices;
	protected IndexBuffer QuadIndexBuffer;
	protected GraphicsDevice Device;

	protected VertexDeclaration VertexLayout;
	protected readonly int VertexStride;
	/// <summary>
	/// Each quad's corners are stored top-left, top-right, bottom-right, bottom-left, so these
	/// indices form the triangles TL-TR-BL and TR-BR-BL. For a rectangle with positive width and
	/// height, both triangles wind clockwise on screen.
	/// </summary>
	int[] baseIndices = { 0, 1, 3, 1, 2, 3 };

	public QuadRenderer(GraphicsDevice graphics, int viewW, int viewH, int quadCount) {
		this.viewW = viewW;
		this.viewH = viewH;
		this.Device = graphics;
		VertexStride = VertexPositionTextureIndex.SizeInBytes;
		VertexLayout = new VertexDeclaration(graphics, VertexPositionTextureIndex.VertexElements);
		Vertices = new VertexPositionTextureIndex[4 * quadCount];
		TriangleIndices = new int[baseIndices.Length * quadCount];

		for (int q = 0; q < quadCount; q++) {
			for (int j = 0; j < baseIndices.Length; j++)
				TriangleIndices[q * baseIndices.Length + j] = (q * 4) + baseIndices[j];
			// Every quad starts out covering the whole view and sampling the whole texture,
			// because texture size equals source size and the UVs run from 0 to 1.
			Rectangle srcRect = new Rectangle(0, 0, viewW, viewH);
			BuildQuad(viewW, viewH, srcRect, srcRect, q);
		}

		CreateBuffers();
	}

	public int GetQuadCount() {
		// Four vertices per quad, so an array of 4 * quadCount gives back quadCount.
		return Vertices.Length / 4;
	}

	public void DrawWithEffect(Effect effect) {
		// Only the first pass of the current technique is applied. With a null effect, the quads
		// draw with whatever shader state the device already holds. SaveStateMode.None leaves
		// device state unrestored afterwards.
		if (effect != null) { effect.Begin(SaveStateMode.None); effect.CurrentTechnique.Passes[0].Begin(); }
		DrawAll();
		if (effect != null) { effect.CurrentTechnique.Passes[0].End(); effect.End(); }
	}

	public void DrawRegionWithEffect(
		Effect effect,
		int texWidth, int texHeight,
		Rectangle targetRect,
		Rectangle srcRect
		) {
		if (effect != null) { effect.Begin(SaveStateMode.None); effect.CurrentTechnique.Passes[0].Begin(); }
		DrawWithViewport(texWidth, texHeight, targetRect, srcRect);
		if (effect != null) { effect.CurrentTechnique.Passes[0].End(); effect.End(); }
	}


	public void DrawAll() {
		this.DrawQuads(GetQuadCount());
	}

	public void DrawQuads(int num) {
		Device.RenderState.CullMode = CullMode.None;
		Device.RenderState.DepthBufferEnable = false;
		Device.RenderState.MultiSampleAntiAlias = false;
		Device.VertexDeclaration = VertexLayout;
		Device.Vertices[0].SetSource(QuadVertexBuffer, 0, VertexStride);
		Device.Indices = QuadIndexBuffer;
		// Four vertices and two triangles per quad, so num = 3 gives 12 vertices and 6 triangles;
		// num must not exceed GetQuadCount().
		int length = num * 4;
		int primCount = length / 2;
		Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, length, 0, primCount);
	}

	public void DrawWithViewport(
		int texWidth, int texHeight,
		Rectangle targetRect,
		Rectangle srcRect
		) {
		// Overwrites quad 0 in Vertices, which also changes what the next CreateBuffers uploads.
		// Pixels are mapped against the device viewport here, not against the constructor's viewW
		// and viewH.
		WriteQuadVertices(Vertices, 0, Device.Viewport.Width, Device.Viewport.Height,
			texWidth, texHeight, targetRect, srcRect, 0);

		// Unlike DrawQuads, this culls counter-clockwise faces; the clockwise winding from
		// baseIndices keeps a normally oriented rectangle visible.
		Device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
		Device.RenderState.DepthBufferEnable = false;
		Device.RenderState.MultiSampleAntiAlias = false;
		Device.VertexDeclaration = VertexLayout;

		int vertCount = 4;
		int primCount = vertCount / 2;
		Device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, vertCount,
			baseIndices, 0, primCount);
	}

	public void CreateBuffers() {
		// Both buffers are recreated from scratch on each call, sized from the current arrays.
		QuadVertexBuffer = new VertexBuffer(Device, VertexStride * Vertices.Length, BufferUsage.WriteOnly);
		QuadVertexBuffer.SetData(Vertices);
		QuadIndexBuffer = new IndexBuffer(Device, sizeof(int) * TriangleIndices.Length, BufferUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
		QuadIndexBuffer.SetData(TriangleIndices);
	}

	public void BuildQuad(
		int texWidth,
		int texHeight,
		Rectangle targetRect,
		Rectangle srcRect,
		int index) {

		FillQuad(texWidth, texHeight, targetRect, srcRect, index, 0);
	}

	public void FillQuad(
		int texWidth, int texHeight,
		Rectangle targetRect,
		Rectangle srcRect,
		int index, int layer) {

		WriteQuadVertices(Vertices, index * 4, viewW, viewH, texWidth, texHeight,
			targetRect, srcRect, layer);
	}

	public static void WriteQuadVertices(
		VertexPositionTextureIndex[] vertices, int offset,
		int viewWidth, int viewHeight,
		int texWidth, int texHeight,
		Rectangle targetRect,
		Rectangle srcRect,
		int layer) {

		// Even dimensions will have the center of the viewport between pixels,
		// so the quad should be half a HALF PIXEL off of the 0.5f center.
		// Distance of half a full pixel from the center, in screen space.

		float halfViewWidth = viewWidth / 2.0f;
		float halfViewHeight = viewHeight / 2.0f;

		// One pixel spans 1/halfViewWidth in clip space, so these values are half a pixel. Adding
		// xHPixel moves x left, and subtracting yHPixel moves y up. With viewWidth 800,
		// halfViewWidth is 400, so Left 0 maps to -1.00125 and Right 800 maps to 0.99875.
		float xHPixel = -0.5f / halfViewWidth;
		float yHPixel = -0.5f / halfViewHeight;

		float xn = ((targetRect.Left - halfViewWidth) / halfViewWidth) + xHPixel;
		// Y is flipped because pixel rows grow downward while clip-space y grows upward, so Top 0
		// lands near +1.
		float yn = ((halfViewHeight - targetRect.Top) / halfViewHeight) - yHPixel;
		float xp = ((targetRect.Right - halfViewWidth) / halfViewWidth) + xHPixel;
		float yp = ((halfViewHeight - targetRect.Bottom) / halfViewHeight) - yHPixel;
		// The UVs are the source rectangle divided by the texture size: srcRect (64, 0, 64, 64) in
		// a 256x64 texture gives u from 0.25 to 0.5 and v from 0 to 1.
		float u1 = ((float)srcRect.Left / (float)texWidth);
		float v1 = ((float)srcRect.Top / (float)texHeight);
		float u2 = ((float)srcRect.Right / (float)texWidth);
		float v2 = ((float)srcRect.Bottom / (float)texHeight);

		vertices[0 + offset].Position = new Vector3(xn, yn, 0);
		// The layer travels to the shader as the third texture component.
		vertices[0 + offset].TextureCoordinate = new Vector3(u1, v1, layer);
		vertices[1 + offset].Position = new Vector3(xp, yn, 0);
		vertices[1 + offset].TextureCoordinate = new Vector3(u2, v1, layer);
		vertices[2 + offset].Position = new Vector3(xp, yp, 0);
		vertices[2 + offset].TextureCoordinate = new Vector3(u2, v2, layer);
		vertices[3 + offset].Position = new Vector3(xn, yp, 0);
		vertices[3 + offset].TextureCoordinate = new Vector3(u1, v2, layer);
	}

	/// <summary>
	/// The declaration puts the texture coordinate at byte 12, right after the 12-byte position.
	/// </summary>
	public struct VertexPositionTextureIndex {
		public Vector3 Position;
		public Vector3 TextureCoordinate;

		public static VertexElement[] VertexElements;

		static VertexPositionTextureIndex() {
			VertexElements = new VertexElement[] {
				new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
			};
		}

		public static int SizeInBytes {
			// Two Vector3 fields make 24 bytes, and this value is used as the vertex stride for
			// buffers and streams.
			get { return System.Runtime.InteropServices.Marshal.SizeOf(typeof(VertexPositionTextureIndex)); }
		}
	}
}
