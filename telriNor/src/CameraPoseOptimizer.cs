/// <summary>
/// Searches a character's bone axes together with a position offset for each camera after the
/// first, which stays fixed as the reference. Initialize copies the model's cameras and builds a
/// PoseTracker on the two thighs. The parameter count, and the sample count of ten per parameter,
/// depend on both, so Initialize must run before either is read. ApplyParameters gives the leading
/// axis parameters to the base class and reads the rest as x, y, z camera offsets.
/// </summary>
public sealed class CameraPoseOptimizer : PoseRetargeter
{
    private System.Collections.Generic.List<telriNor.Optics.Camera> cameras;
    
    /// <summary>
    /// Scale from a parameter to a world-space shift: a parameter of 3 moves that axis by 0.3.
    /// </summary>
    private Microsoft.Xna.Framework.Vector3 cameraStep = new Microsoft.Xna.Framework.Vector3(0.1f, 0.1f, 0.1f);
    
    public CameraPoseOptimizer()
    {
    }
    
    public override int MaxIterations()
    {
        return 200;
    }
    
    public override int GetSampleCount()
    {
        return (this.GetParameterCount() * 10);
    }
    
    public override int GetParameterCount()
    {
        // Example: a tracker with 6 axes and 3 cameras gives 6 + 3*2 = 12 parameters.
        return (this.Source.GetAxisCount() + (3 * (this.cameras.Count - 1)));
    }
    
    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SetFlagOne(true);
        this.cameras = new System.Collections.Generic.List<telriNor.Optics.Camera>();
        for (int i = 0; (i < model.Cameras.Count); i = (i + 1))
        {
            this.cameras.Add(model.Cameras[i].Clone());
        }
        this.Source = new PoseTracker(model.Character3D, 0, 0, 0);
        this.Source.AddBone(model.Character3D.LThigh, 0f, 5f, 0f);
        this.Source.AddBone(model.Character3D.RThigh, 0f, 5f, 0f);
    }
    
    public override void ApplyParameters(double[] parameters, AnimationFrame frame)
    {
        base.ApplyParameters(parameters, frame);
        frame.cameras = new System.Collections.Generic.List<telriNor.Optics.Camera>();
        int i = this.Source.GetAxisCount();
        for (int j = 0; (j < this.cameras.Count); j = (j + 1))
        {
            frame.cameras.Add(this.cameras[j].Clone());
        }
        for (int k = 1; (k < this.cameras.Count); k = (k + 1))
        {
            // Offsets are added to the stored starting position, not to the frame's, so each call
            // measures from the original camera placement.
            Microsoft.Xna.Framework.Vector3 position = this.cameras[k].Position;
            float altitude = this.cameras[k].Altitude;
            float azimuth = this.cameras[k].Azimuth;
            position.X = (position.X + ((float)(parameters[i]) * this.cameraStep.X));
            i = (i + 1);
            position.Y = (position.Y + ((float)(parameters[i]) * this.cameraStep.Y));
            i = (i + 1);
            position.Z = (position.Z + ((float)(parameters[i]) * this.cameraStep.Z));
            i = (i + 1);
            frame.cameras[k].Set(position, altitude, azimuth);
        }
    }
    
    protected override double ExtraCost(double[] parameters)
    {
        return 0;
    }
}
