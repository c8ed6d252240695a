/*
 * Project descriptor with foot tracking off by default that shows both the video and the actor
 * clothing model.
 */
using System.Windows;  //Visible &c.
using telriNor.MotionCapture.ProjectDescriptors;

internal sealed class DefaultProjectDescriptor2 : ProjectDescriptor
{
    public override bool DefaultFootTrackingEnabled
    {
        get { return false; }
    }

    public override Visibility ShowVideoVisibility
    {
        get { return Visibility.Visible; }
    }

    public override Visibility ActorClothingModelVisibility
    {
        get { return Visibility.Visible; }
    }
}
