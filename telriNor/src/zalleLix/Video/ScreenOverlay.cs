/*
 * Builds screen-aligned textured quads and draws them with XNA. The constructor writes one
 * full-size quad per texture slot into Vertices, repeats a two-triangle index pattern per quad,
 * and uploads both arrays to GPU buffers through SaveBuffer. One family of Draw overloads renders
 * the uploaded buffers; the other rebuilds the first quad of Vertices from given rectangles and
 * submits it directly from memory. FillPlanes turns pixel rectangles into clip-space positions and
 * normalized texture coordinates, storing the slot number in the third texture component. Edits to
 * Vertices reach the GPU buffers only when SaveBuffer runs again.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.InteropServices;


namespace zalleLix.Video {
    public sealed class ScreenOverlay {
        #region VertexPositionTextureIndex

        /// <summary>
        /// Vertex layout of two Vector3 fields, 24 bytes in all; the z of TextureCoordinate carries
        /// the texture index.
        /// </summary>
        public struct VertexPositionTextureIndex {
            public Vector3 Position;
            public Vector3 TextureCoordinate;

            public static VertexElement[] VertexElements;
            public static int SizeInBytes {
                get { return Marshal.SizeOf(typeof(VertexPositionTextureIndex)); }
            }


            /// <summary>
            /// The offsets 0 and 12 follow the field order, since the first Vector3 spans 12 bytes.
            /// </summary>
            static VertexPositionTextureIndex() {
                VertexPositionTextureIndex.VertexElements = new VertexElement[] {
                    new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, 
                        VertexElementUsage.Position, 0),
                    new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, 
                        VertexElementUsage.TextureCoordinate, 0)
                                            };
            }
        }

        #endregion

        #region Instance members
        protected VertexPositionTextureIndex[] Vertices;
        protected VertexBuffer Vb;
        protected int[] Indices;
        protected IndexBuffer Ib;
        protected GraphicsDevice Device;
        protected VertexDeclaration VertDecl;
        protected readonly int StrideSize;
        private int Width;
        private int Height;

        public ScreenOverlay(GraphicsDevice Device, int Width, int Height, int maxTextures) {
            this.Width = Width;
            this.Height = Height;
            this.Device = Device;
            StrideSize = VertexPositionTextureIndex.SizeInBytes;
            VertDecl = new VertexDeclaration(Device, VertexPositionTextureIndex.VertexElements);

            // clip region = Full texture

            Vertices = new VertexPositionTextureIndex[4 * maxTextures];
            // _indices is a field initializer, so it is already set when the constructor body
            // runs.
            Indices = new int[_indices.Length * maxTextures];
            for (int i = 0; i < maxTextures; i++) {
                int j;
                for (j = 0; j < _indices.Length; j++) {
                    // Shifts the pattern by four vertices per quad; for example, quad 2 gets 8, 9,
                    // 11, 9, 10, 11.
                    Indices[i * _indices.Length + j] = i * 4 + _indices[j];
                }

                Rectangle ClipRegion = new Rectangle(0, 0, Width, Height);
                Rectangle TextureRegion = new Rectangle(0, 0, Width, Height);
                // Screen size and texture size are both Width and Height here, so each quad covers
                // the whole area and maps texture coordinates 0 to 1.
                FillPlanes(Width, Height, ClipRegion, TextureRegion, i);
            }

            // Runs after every quad is filled, because the buffers copy the arrays as they are at
            // this point.
            SaveBuffer();
        }


        private int[] _indices = new int[] { 0, 1, 3, 1, 2, 3 };
        /// <summary>
        /// Each quad uses four vertices.
        /// </summary>
        public int GetPlaneCount() {
            return this.Vertices.Length / 4;
        }
        public void Draw(Effect effect) {
            if (effect != null) {

                // Only the first pass of the current technique wraps the draw; with a null effect,
                // whatever device state is already set applies.
                effect.Begin(SaveStateMode.None);
                effect.CurrentTechnique.Passes[0].Begin();
            }
            Draw();
            if (effect != null) {
                effect.CurrentTechnique.Passes[0].End();
                effect.End();
            }
        }
        public void Draw(Effect effect, int lWidth, int lHeight, Rectangle clipRegion, Rectangle texRegion) {
            if (effect != null) {

                effect.Begin(SaveStateMode.None);
                effect.CurrentTechnique.Passes[0].Begin();
            }
            Draw(lWidth, lHeight, clipRegion, texRegion);
            if (effect != null) {
                effect.CurrentTechnique.Passes[0].End();
                effect.End();
            }
        }

        public void Draw() {
            Draw(GetPlaneCount());
        }
        /// <summary>
        /// Two triangles per quad; for example, 3 planes give 12 vertices and 6 triangles.
        /// </summary>
        public void Draw(int PlaneCount) {

            // Culling is off, so the winding of the stored quads does not matter on this path.
            Device.RenderState.CullMode = CullMode.None;
            Device.RenderState.DepthBufferEnable = false;
            Device.RenderState.MultiSampleAntiAlias = false;

            Device.VertexDeclaration = VertDecl;

            Device.Vertices[0].SetSource(Vb, 0, StrideSize);
            Device.Indices = Ib;

            int VertexCount = PlaneCount * 4;
            int TriangleCount = VertexCount / 2;
            Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, VertexCount, 0, TriangleCount);


        }
        /// <summary>
        /// Overwrites quad 0 in the Vertices array but not in Vb, so a later Draw() still renders
        /// the uploaded data. The viewport size is used as the screen size.
        /// </summary>
        public void Draw(int lWidth, int lHeight, Rectangle clipRegion, Rectangle texRegion) {
            VertexPositionTextureIndex[] verts;
            const int PlaneCount = 1;
            const int Offset = 0;
            verts = Vertices;

            const int textureIndex = 0;

            FillPlanes(verts, Offset, Device.Viewport.Width, Device.Viewport.Height, lWidth, lHeight, clipRegion, texRegion, textureIndex);

            // With y pointing up, the corners 0, 1, 3 wind clockwise, so counter-clockwise culling
            // keeps this quad.
            Device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            Device.RenderState.DepthBufferEnable = false;
            Device.RenderState.MultiSampleAntiAlias = false;

            Device.VertexDeclaration = VertDecl;

            int VertexCount = PlaneCount * 4;
            int TriangleCount = VertexCount / 2;
            Device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, verts, 0, VertexCount, _indices, 0, TriangleCount);
        }
        public void SaveBuffer() {
            Vb = new VertexBuffer(Device,
                StrideSize * Vertices.Length, BufferUsage.WriteOnly);


            Vb.SetData(Vertices);

            // 32-bit elements match the int array.
            Ib = new IndexBuffer(Device, sizeof(int) * Indices.Length, BufferUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
            Ib.SetData(Indices);
        }


        #endregion

        #region Common static FillPlane operations


        public void FillPlanes(int lWidth, int lHeight, Rectangle ClipRegion, Rectangle TextureRegion, int planeIndex) {
            FillPlanes(lWidth, lHeight, ClipRegion, TextureRegion, planeIndex, 0);
        }
        public void FillPlanes(int lWidth, int lHeight, Rectangle ClipRegion, Rectangle TextureRegion, int planeIndex, int textureIndex) {
            // Each plane starts at planeIndex * 4, and the size stored at construction is used as
            // the screen size.
            FillPlanes(Vertices, planeIndex * 4, Width, Height, lWidth, lHeight, ClipRegion, TextureRegion, textureIndex);
        }

        /// <summary>
        /// Example: an 800x600 screen and clip rectangle (0, 0, 800, 600) give Left -1.00125, Right
        /// 0.99875, Top about 1.00167 and Bottom about -0.99833, which shifts the quad half a pixel
        /// left and up.
        /// </summary>
        public static void FillPlanes(VertexPositionTextureIndex[] verts, int Offset, int Width, int Height, int lWidth, int lHeight, Rectangle ClipRegion, Rectangle TextureRegion, int textureIndex) {
            float Width2 = Width / 2f;
            float Height2 = Height / 2f;

            // half-pixel offset so texels map onto pixels
            float offset = -0.5f;
            float offsetX = offset / Width2;
            float offsetY = offset / Height2;

            // Screen y grows downward while clip-space y grows upward, so y is mirrored around
            // Height2.
            float Left = (ClipRegion.Left - Width2) / Width2 + offsetX;
            float Top = (Height2 - ClipRegion.Top) / Height2 - offsetY;

            float Right = (ClipRegion.Right - Width2) / Width2 + offsetX;
            float Bottom = (Height2 - ClipRegion.Bottom) / Height2 - offsetY;

            // lWidth and lHeight are the texture size; a zero value gives infinite or NaN
            // coordinates under float division.
            float leftu = TextureRegion.Left / (float)lWidth;
            float topv = TextureRegion.Top / (float)lHeight;

            float rightu = TextureRegion.Right / (float)lWidth;
            float bottomv = TextureRegion.Bottom / (float)lHeight;

            // The corners go top-left, top-right, bottom-right, bottom-left, which the index
            // pattern 0, 1, 3 and 1, 2, 3 splits into two triangles.
            verts[Offset].Position = new Vector3(Left, Top, 0);
            verts[Offset].TextureCoordinate = new Vector3(leftu, topv, textureIndex);
            verts[Offset + 1].Position = new Vector3(Right, Top, 0);
            verts[Offset + 1].TextureCoordinate = new Vector3(rightu, topv, textureIndex);
            verts[Offset + 2].Position = new Vector3(Right, Bottom, 0);
            verts[Offset + 2].TextureCoordinate = new Vector3(rightu, bottomv, textureIndex);
            verts[Offset + 3].Position = new Vector3(Left, Bottom, 0);
            verts[Offset + 3].TextureCoordinate = new Vector3(leftu, bottomv, textureIndex);
        }


        #endregion
    }
}
