/// <summary>
/// Draws a small marker at the scene light's position and reports the light direction as seen from
/// the viewer.
/// </summary>
public sealed class LightMarkerRenderer : ColoredModel
{
    public LightMarkerRenderer() : 
            base(StringLookup.LoadString(-1634223680))
    {
        this.LightingEnabled = true;
    }
    
    public override void Initialize(telriNor.SceneGraph.Scene scene)
    {
        base.Initialize(scene);
        this.Tint = Microsoft.Xna.Framework.Graphics.Color.Yellow;
    }
    
    public override void Update(telriNor.SceneGraph.Scene scene)
    {
    }
    
    public override void Draw(telriNor.SceneGraph.Scene scene)
    {
        // Red and green stay full while blue follows ambient intensity, so the marker is yellow at
        // zero ambient and white at one.
        this.Tint = new Microsoft.Xna.Framework.Graphics.Color(new Microsoft.Xna.Framework.Vector3(1f, 1f, scene.Light.AmbientLightIntencity));
        this.LightingEnabled = true;
        // Scale is applied before translation, shrinking the model to a tenth about its own origin
        // before moving it to the light.
        this.SetTransform((Microsoft.Xna.Framework.Matrix.CreateScale(0.1f) * Microsoft.Xna.Framework.Matrix.CreateTranslation(scene.Light.Position)));
        base.Draw(scene);
    }
    
    public override Microsoft.Xna.Framework.Vector3 GetLightDirection(telriNor.SceneGraph.Scene scene)
    {
        Microsoft.Xna.Framework.Vector3 viewerPosition;
        Microsoft.Xna.Framework.Vector3 direction;
        Microsoft.Xna.Framework.Matrix inverseView = Microsoft.Xna.Framework.Matrix.Invert(scene.View);
        viewerPosition = inverseView.Translation;
        direction = (this.GetTransform().Translation - viewerPosition);
        direction.Normalize();
        return direction;
    }
}
