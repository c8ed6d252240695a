/*
 * Draws a rectangle outline over a pixel Region of the viewport. The unit square from
 * CreateOutlineVertices is scaled and translated straight into clip space, with identity world,
 * view and projection, then drawn as a line list with alpha blending. CreateFillVertices builds
 * the same square as two triangles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;

public sealed class OverlayRenderer : ShadedMesh
{
	public Rectangle Region;

	public OverlayRenderer()
	{
		cullMode = CullMode.None;
		IsVisible = false;
	}

	public override void Draw(Scene scene)
	{
		Viewport viewport = scene.GraphicsDevice.Viewport;
		// Maps unit-square coordinates to clip space and flips Y, since pixel rows grow downward.
		// Example: a viewport of 800x600 and a Region at (200,150) sized 400x300 give scale (1,
		// -1) and translation (-0.5, 0.5), so (0,0) lands on pixel (200,150) and (1,1) on pixel
		// (600,450).
		Matrix transform =
			Matrix.CreateScale(2f * Region.Width / viewport.Width, -(2f * Region.Height) / viewport.Height, 1f) *
			Matrix.CreateTranslation(2f * Region.Left / viewport.Width - 1f, -(2f * Region.Top) / viewport.Height + 1f, 0f);
		ApplyTransform(transform);

		scene.DefaultEffect.VertexColorEnabled = IsVisible;
		scene.DefaultEffect.DiffuseColor = Tint.ToVector3();
		scene.DefaultEffect.Alpha = GetAlpha();
		scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;
		scene.DefaultEffect.World = Matrix.Identity;
		scene.DefaultEffect.View = Matrix.Identity;
		scene.DefaultEffect.Projection = Matrix.Identity;
		// SaveState makes End restore the device state; fill mode and alpha blending are also
		// reset by hand after drawing.
		scene.DefaultEffect.Begin(SaveStateMode.SaveState);
		scene.GraphicsDevice.RenderState.CullMode = cullMode;
		scene.GraphicsDevice.RenderState.FillMode = fillMode;
		scene.GraphicsDevice.VertexDeclaration = vertexDeclaration;
		for (int i = 0; i < scene.DefaultEffect.Techniques.Count; i++)
		{
			for (int j = 0; j < scene.DefaultEffect.Techniques[i].Passes.Count; j++)
			{
				scene.DefaultEffect.Techniques[i].Passes[j].Begin();
				// Every pass of every technique draws vertices.Length / 2 segments, which is four
				// for the eight outline vertices.
				scene.GraphicsDevice.DrawUserPrimitives<SkinnedVertex2>(PrimitiveType.LineList, vertices, 0, vertices.Length / 2);
				scene.DefaultEffect.Techniques[i].Passes[j].End();
			}
		}
		scene.GraphicsDevice.RenderState.FillMode = FillMode.Solid;
		scene.GraphicsDevice.RenderState.AlphaBlendEnable = false;
		scene.DefaultEffect.End();
	}

	protected override SkinnedVertex2[] CreateVertices()
	{
		return CreateOutlineVertices();
	}

	public static SkinnedVertex2[] CreateOutlineVertices()
	{
		// A line list needs both endpoints of each segment, so each corner appears twice, tracing
		// the top, right, bottom and left edges in turn.
		SkinnedVertex2[] result = new SkinnedVertex2[8];
		Vector3 topLeft = new Vector3(0f, 1f, 0f);
		Vector3 topRight = new Vector3(1f, 1f, 0f);
		Vector3 bottomLeft = new Vector3(0f, 0f, 0f);
		Vector3 bottomRight = new Vector3(1f, 0f, 0f);
		Vector2 texTopLeft = new Vector2(0f, 0f);
		Vector2 texTopRight = new Vector2(1f, 0f);
		Vector2 texBottomLeft = new Vector2(0f, 1f);
		Vector2 texBottomRight = new Vector2(1f, 1f);
		result[0].Position = topLeft;
		result[0].TexCoord = texTopLeft;
		result[1].Position = topRight;
		result[1].TexCoord = texTopRight;
		result[2].Position = topRight;
		result[2].TexCoord = texTopRight;
		result[3].Position = bottomRight;
		result[3].TexCoord = texBottomRight;
		result[4].Position = bottomRight;
		result[4].TexCoord = texBottomRight;
		result[5].Position = bottomLeft;
		result[5].TexCoord = texBottomLeft;
		result[6].Position = bottomLeft;
		result[6].TexCoord = texBottomLeft;
		result[7].Position = topLeft;
		result[7].TexCoord = texTopLeft;
		return result;
	}

	public static SkinnedVertex2[] CreateFillVertices()
	{
		// Two triangles share the diagonal from position (1,0) to (0,1), and texture V runs
		// opposite to position Y.
		SkinnedVertex2[] result = new SkinnedVertex2[6];
		Vector3 topLeft = new Vector3(0f, 1f, 0f);
		Vector3 topRight = new Vector3(1f, 1f, 0f);
		Vector3 bottomLeft = new Vector3(0f, 0f, 0f);
		Vector3 bottomRight = new Vector3(1f, 0f, 0f);
		Vector2 texTopLeft = new Vector2(0f, 0f);
		Vector2 texTopRight = new Vector2(1f, 0f);
		Vector2 texBottomLeft = new Vector2(0f, 1f);
		Vector2 texBottomRight = new Vector2(1f, 1f);
		result[0].Position = topLeft;
		result[0].TexCoord = texTopLeft;
		result[1].Position = topRight;
		result[1].TexCoord = texTopRight;
		result[2].Position = bottomRight;
		result[2].TexCoord = texBottomRight;
		result[3].Position = bottomRight;
		result[3].TexCoord = texBottomRight;
		result[4].Position = bottomLeft;
		result[4].TexCoord = texBottomLeft;
		result[5].Position = topLeft;
		result[5].TexCoord = texTopLeft;
		return result;
	}
}
