/*
 * Provides a project descriptor that turns thumbnails on by default and makes every optional view
 * it overrides visible, so a project using it hides none of them. Each property returns a
 * constant, so the layout is the same for every project that uses this descriptor.
 */
#region Using Declarations
using System.Windows;

using telriNor.MotionCapture.ProjectDescriptors;
#endregion

/// <summary>
/// Project descriptor that shows all of the optional views
/// </summary>
internal class DefaultProjectDescriptor
    : ProjectDescriptor
{
    public override bool DefaultShowThumbnails
    {
        get { return true; }
    }

    public override Visibility ShowVideoThumbnailsVisibility
    {
        get { return Visibility.Visible; }
    }

    public override Visibility ShowVideoVisibility
    {
        get { return Visibility.Visible; }
    }

    public override Visibility MarkerCalibrationStatisticsVisibility
    {
        get { return Visibility.Visible; }
    }

    public override Visibility MarkerCalibrationTabVisibility
    {
        get { return Visibility.Visible; }
    }

    public override Visibility ActorClothingModelVisibility
    {
        get { return Visibility.Visible; }
    }
}
