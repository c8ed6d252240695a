/*
 * Draws a reference grid and two axis markers by reusing two loaded models, re-transforming and
 * redrawing each one per line. Every matrix ends with the component's own transform, so moving the
 * component moves the whole grid.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation;

public sealed class GridAxesOverlay : SceneComponent
{
  public bool ShowGrid = true;

  ColoredModel gridModel;
  ColoredModel crossModel;

  public GridAxesOverlay()
  {
  }

  public override void Initialize(Scene scene)
  {
    gridModel = new ColoredModel(scene.Content.Load<Model>("Models/gridXZ"));
    crossModel = new ColoredModel(scene.Content.Load<Model>("Models/3dCross"));
  }

  public override void Update(Scene scene)
  {
  }

  public override void Draw(Scene scene)
  {
    if (ShowGrid)
    {
      // Stretches the model into a bar 20 units long on X, rotated 45 degrees about that axis. The
      // loop steps it along Z from -10 to 10 inclusive, giving 21 lines one unit apart.
      Matrix ss = Matrix.CreateScale(20.0f, 0.005f, 0.005f) * Matrix.CreateRotationX(MathHelper.ToRadians(45.0f));
      Matrix lineOffset = Matrix.Identity;
      for (float i = -10; i <= 10; ++i)
      {
        lineOffset.Translation = new Vector3(0, 0, i);
        gridModel.SetTransform(ss * lineOffset * GetTransform());
        gridModel.Draw(scene);
      }
      // Same for bars running along Z, stepped along X, which completes a 21 by 21 grid.
      ss = Matrix.CreateScale(0.005f, 0.005f, 20.0f) * Matrix.CreateRotationZ(MathHelper.ToRadians(45.0f));
      for (float i = -10; i <= 10; ++i)
      {
        lineOffset.Translation = new Vector3(i, 0, 0);
        gridModel.SetTransform(ss * lineOffset * GetTransform());
        gridModel.Draw(scene);
      }

      // Each cross draw is scaled to 20 units on one axis and 0.01 on the others, so it appears as
      // one long axis line.
      crossModel.SetTransform(Matrix.CreateRotationZ(MathHelper.ToRadians(-90.0f)) * Matrix.CreateScale(20.0f, 0.01f, 0.01f) * GetTransform());
      crossModel.Draw(scene);
      crossModel.SetTransform(Matrix.CreateRotationX(MathHelper.ToRadians(90.0f)) * Matrix.CreateScale(0.01f, 0.01f, 20.0f) * GetTransform());
      crossModel.Draw(scene);
    }
  }
}
