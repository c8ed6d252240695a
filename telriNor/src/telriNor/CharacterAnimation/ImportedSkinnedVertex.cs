/*
 * Describes a skinned-mesh vertex whose byte layout is fixed with explicit field offsets, and
 * exposes matching XNA vertex elements and its marshalled size.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace telriNor.CharacterAnimation
{
    [StructLayout(LayoutKind.Explicit)]
    public struct ImportedSkinnedVertex
    {
        [FieldOffset(0)]
        public Vector3 Position;
        [FieldOffset(12)]
        public Vector3 Normal;
        [FieldOffset(24)]
        public Vector2 TextureCoordinate;
        [FieldOffset(32)]
        public HalfVector4 BlendIdices;
        [FieldOffset(40)]
        public HalfVector4 BlendWeight;

       
        /// <summary>
        /// Marshal.SizeOf reads the explicit layout; the last field starts at offset 40 and a
        /// HalfVector4 takes 8 bytes, so this comes to 48.
        /// </summary>
        public static int SizeInBytes
        {
            get
            {
                return Marshal.SizeOf(typeof(ImportedSkinnedVertex));
            }
        }

        /// <summary>
        /// Each offset here must match the FieldOffset of the same field above; every element uses
        /// stream 0 and usage index 0.
        /// </summary>
        public static VertexElement[] VertexElements =
        {
                new VertexElement(0,0,VertexElementFormat.Vector3,VertexElementMethod.Default, VertexElementUsage.Position,0), 
                new VertexElement(0,12,VertexElementFormat.Vector3,VertexElementMethod.Default, VertexElementUsage.Normal,0),
                new VertexElement(0,24,VertexElementFormat.Vector2,VertexElementMethod.Default, VertexElementUsage.TextureCoordinate,0),
                new VertexElement(0,32,VertexElementFormat.HalfVector4,VertexElementMethod.Default, VertexElementUsage.BlendIndices,0),
                new VertexElement(0,40,VertexElementFormat.HalfVector4,VertexElementMethod.Default, VertexElementUsage.BlendWeight,0)
        };

        
    }
}
