/*
 * Draws a rectangle outline over a texture view. The outline is a unit square scaled by
 * scaleFactor and shifted by offset in texture coordinates, with y flipped so that texture rows
 * counted from the top map to an upward axis. SetFromPoint sizes a small square around a pixel and
 * SetFromRectangle fits a pixel rectangle; Draw uses whichever of the two ran last.
 */
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class ViewportOverlay : SceneComponent
{
    public Vector2 scaleFactor, offset;
    protected Vector3[] frameVertices;
    private VertexDeclaration vertexDeclaration;

    public ViewportOverlay()
    {
        frameVertices = BuildFrameVertices();
    }

    protected Vector3[] BuildFrameVertices()
    {
        // Five vertices, with the first repeated at the end, close the square as a four-segment
        // line strip.
        var vertices = new Vector3[5];

        vertices[0] = new Vector3(0, 1, 0);
        vertices[1] = new Vector3(1, 1, 0);
        vertices[2] = new Vector3(1, 0, 0);
        vertices[3] = new Vector3(0, 0, 0);
        vertices[4] = new Vector3(0, 1, 0);

        return vertices;
    }

    public override void Update(Scene scene)
    {
    }

    public void SetFromPoint(Vector2 referencePoint, int textureWidth, int textureHeight)
    {
        float ratio = textureWidth / 640f;
        // The half-size grows with texture width relative to 640: a 1280-wide texture gives 12
        // pixels, which makes a 24-pixel square.
        float length = 6f * ratio;

        scaleFactor = new Vector2(length * 2f / textureWidth,
                                  length * 2f / textureHeight);

        // Y is measured from the bottom, so the square's lower edge at referencePoint.Y + length
        // sets the offset.
        offset = new Vector2((referencePoint.X - length) / textureWidth,
                             1 - (referencePoint.Y + length) / textureHeight);
    }

    public void SetFromRectangle(Rectangle textureRegion, int textureWidth, int textureHeight)
    {
        scaleFactor = new Vector2((float)textureRegion.Width / textureWidth,
                                  (float)textureRegion.Height / textureHeight);

        // Bottom is used for the same flip: a region whose bottom is at row 100 of 400 gets a y
        // offset of 0.75.
        offset = new Vector2((float)textureRegion.Left / textureWidth,
                             1 - (float)textureRegion.Bottom / textureHeight);
    }
    
    public override void Draw(Scene scene)
    {
        Matrix matSize = Matrix.CreateScale(scaleFactor.X, scaleFactor.Y, 1f) *   // scale
            Matrix.CreateTranslation(offset.X, offset.Y, 0);        // translation in texture coordinates

        scene.DefaultEffect.VertexColorEnabled = false;
        scene.DefaultEffect.DiffuseColor = Tint.ToVector3();
        scene.DefaultEffect.Alpha = GetAlpha();
        scene.GraphicsDevice.RenderState.AlphaBlendEnable = true;

        // The unit square is scaled, then moved to its texture position, then placed by the
        // component's own transform.
        scene.DefaultEffect.World = matSize * GetTransform();
        scene.DefaultEffect.View = scene.View;
        scene.DefaultEffect.Projection = scene.Projection;
        scene.DefaultEffect.Begin(SaveStateMode.SaveState);

        scene.GraphicsDevice.RenderState.CullMode = CullMode.None;
        // Created once on the first draw and reused afterwards.
        if (vertexDeclaration == null)
            vertexDeclaration = new VertexDeclaration(scene.GraphicsDevice, VertexPositionColorTexture.VertexElements);
        scene.GraphicsDevice.VertexDeclaration = vertexDeclaration;

        // Draw the lines.
        for (int technique = 0; technique < scene.DefaultEffect.Techniques.Count; technique++)
        {
            for (int pass = 0; pass < scene.DefaultEffect.Techniques[technique].Passes.Count; pass++)
            {
                scene.DefaultEffect.Techniques[technique].Passes[pass].Begin();
                // frameVertices.Length - 1 is the number of line segments in the strip.
                scene.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineStrip, frameVertices, 0, frameVertices.Length - 1);
                scene.DefaultEffect.Techniques[technique].Passes[pass].End();
            }
        }

        scene.DefaultEffect.End();
    }

}
