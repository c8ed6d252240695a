/*
 * Defines the vertex format of skinned meshes, a 52-byte struct whose explicit field offsets match
 * the VertexElements table. Because of that match, arrays of it can be passed to the GPU byte for
 * byte.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace telriNor.Skinning
{
    /// <summary>
    /// The offsets pack the fields with no gaps: 12+12+4+8+8+4+4 bytes give 52.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct SkinnedVertex
    {
        [FieldOffset(0)]
        public Vector3 Position;

        [FieldOffset(12)]
        public Vector3 Normal;

        [FieldOffset(24)]
        public Byte4 BlendIdices;

        [FieldOffset(28)]
        public HalfVector4 BlendWeight;

        [FieldOffset(36)]
        public Vector2 TextureCoordinate;

        [FieldOffset(44)]
        public Color Color;

        /// <summary>
        /// Declared in VertexElements as texture coordinate usage index 1, so shaders read it as a
        /// second texcoord.
        /// </summary>
        [FieldOffset(48)]
        public float VertexIndex;

        /// <summary>
        /// Each offset and format here has to agree with the matching FieldOffset, or the GPU will
        /// read the wrong bytes.
        /// </summary>
        public static VertexElement[] VertexElements =
            new VertexElement[]
            {
                new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
                new VertexElement(0, 24, VertexElementFormat.Byte4, VertexElementMethod.Default, VertexElementUsage.BlendIndices, 0),
                new VertexElement(0, 28, VertexElementFormat.HalfVector4, VertexElementMethod.Default, VertexElementUsage.BlendWeight, 0),
                new VertexElement(0, 36, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(0, 44, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0),
                new VertexElement(0, 48, VertexElementFormat.Single, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 1),
            };

        public static int SizeInBytes
        {
            get { return Marshal.SizeOf(typeof(SkinnedVertex)); }
        }

        #region Compression

        /// <summary>
        /// Both methods return their argument unchanged, so packing and then unpacking a normal
        /// gives back the same vector.
        /// </summary>
        public static Vector3 PackNormal(Vector3 normal)
        {
            return normal;
        }

        public static Vector3 UnpackNormal(Vector3 n)
        {
            return n;
        }

        #endregion
    }
}
