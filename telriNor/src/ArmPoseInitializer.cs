/*
 * Sets up arm retargeting: it configures the character's cost function, then builds a pose tracker
 * over the character that follows both shoulders and both forearms.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Windows;

public sealed class ArmPoseInitializer : PoseRetargeter {
    protected override void Initialize(CharacterModel p) {

        p.CostFunction.SelectActive();
        p.CostFunction.SetFlagOne(true);
        p.CostFunction.SetFlagFour(true);
        p.CostFunction.SetFlagFive(false);
        Source = new PoseTracker(p.Character3D, 0, 0, 0);
        // Shoulders get 5 in the first numeric argument, and forearms get it in the second.
        Source.AddBone(p.Character3D.LShoulder, 5, 0, 0);
        Source.AddBone(p.Character3D.RShoulder, 5, 0, 0);
        Source.AddBone(p.Character3D.LForearm, 0, 5, 0);
        Source.AddBone(p.Character3D.RForearm, 0, 5, 0);
    }
}
