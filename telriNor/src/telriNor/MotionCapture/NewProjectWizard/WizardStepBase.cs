using System.Windows.Controls;

namespace telriNor.MotionCapture.NewProjectWizard
{
    /// <summary>
    /// A page of the new-project wizard.
    /// </summary>
    public class WizardStepBase : UserControl
    {
    }
}
