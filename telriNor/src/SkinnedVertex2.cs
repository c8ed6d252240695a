/*
 * Vertex with a position, a normal, a color tint and a texture coordinate, plus the matching XNA
 * vertex declaration.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public struct SkinnedVertex2
{
	public Vector3 Position;
	public Vector3 Normal;
	public Color Tint;
	public Vector2 TexCoord;
	public static VertexElement[] Declaration;

	public SkinnedVertex2(Vector3 position, Color tint, Vector2 texCoord)
	{
		this.Position = position;
		// The constructor always sets the normal to zero.
		this.Normal = Vector3.Zero;
		this.Tint = tint;
		this.TexCoord = texCoord;
	}

	static SkinnedVertex2()
	{
		// The byte offsets follow the field order: two Vector3 fields of 12 bytes each, then a
		// 4-byte Color at 24 and a Vector2 at 28, for 36 bytes per vertex.
		Declaration = new VertexElement[]
		{
			new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
			new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
			new VertexElement(0, 24, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0),
			new VertexElement(0, 28, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
		};
	}
}
