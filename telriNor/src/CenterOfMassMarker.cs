/*
 * When the character stands on the ground, draws a half transparent disc under each support point
 * and a bar joining them, all flattened onto the ground plane. Initialize must run before Draw,
 * because the two models are loaded there.
 */
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Draws the support area of the feet when the character stands on the ground.
/// </summary>
public sealed class CenterOfMassMarker : SceneComponent
{
    private Character3D character;
    private ColoredModel footDisc;
    private ColoredModel supportBar;

    public CenterOfMassMarker(Character3D character)
    {
        this.character = character;
    }

    public override void Initialize(Scene scene)
    {
        this.footDisc = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223680)));
        this.supportBar = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223694)));
    }

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        if (this.character.IsStandingOnGround())
        {
            Vector3 firstSupport = this.character.SupportP0;
            Vector3 secondSupport = this.character.SupportP1;
            float maxAnkleHeight = this.character.MaxAnkleHeight;
            // A support point above MaxAnkleHeight takes the other point's place, so a lifted foot
            // puts both discs on the planted foot and gives the bar zero length. If both are too
            // high, the second point copies the first and the first then copies that value, so
            // both end at the first point's original position.
            if (secondSupport.Y > maxAnkleHeight)
                secondSupport = firstSupport;
            if (firstSupport.Y > maxAnkleHeight)
                firstSupport = secondSupport;

            // Y is set to zero so the markers lie on the plane y = 0 whatever the ankle heights
            // are.
            Vector3 firstOnGround = new Vector3(firstSupport.X, 0f, firstSupport.Z);
            Vector3 secondOnGround = new Vector3(secondSupport.X, 0f, secondSupport.Z);
            float radius = this.character.SupportAreaRadius;
            // The disc is scaled to twice the radius across and 0.01 high; a radius of 0.1 gives a
            // scale of 0.2 by 0.01 by 0.2.
            Matrix discScale = Matrix.CreateScale(radius * 2f, 0.01f, radius * 2f);

            this.footDisc.SetAlpha(0.5f);
            this.footDisc.SetTransform(discScale * Matrix.CreateTranslation(firstOnGround));
            this.footDisc.Draw(scene);
            this.footDisc.SetTransform(discScale * Matrix.CreateTranslation(secondOnGround));
            this.footDisc.Draw(scene);

            // The rotation turns the model's X axis toward the direction from the second point to
            // the first, so the bar is stretched along X to their distance and placed at their
            // midpoint; points (0,0,0) and (2,0,0) give length 2 and center (1,0,0).
            Matrix rotation = VectorMath.RotationMatrixBetween(new Vector3(1f, 0f, 0f), firstOnGround - secondOnGround);
            this.supportBar.SetTransform(Matrix.CreateScale((firstOnGround - secondOnGround).Length(), 0.01f, radius * 2f) * rotation * Matrix.CreateTranslation((firstOnGround + secondOnGround) / 2f));
            // The bar copies the disc's alpha, so both markers share the 0.5 set above.
            this.supportBar.SetAlpha(this.footDisc.GetAlpha());
            this.supportBar.Draw(scene);
        }
    }
}
