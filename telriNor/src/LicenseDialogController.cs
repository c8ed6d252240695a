using ValueKind2 = System.Reflection.Emit.OperandType;
using System;
using System.IO;
using System.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

/// <summary>
/// Shows the license, restriction, information and yes/no dialogs, all owned by one parent window.
/// Each operation is dispatched through the shared handler table with this controller as its first
/// argument.
/// </summary>
internal sealed class LicenseDialogController : IConfigStore
{
    private readonly Window parentWindow;
    public LicenseDialogController(Window parentWindow)
    {
        // Rejected up front because every dialog shown later uses this window as its owner.
        if (parentWindow == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634234060));
        }
        this.parentWindow = parentWindow;
        // Runs last so the handler it dispatches to sees parentWindow already set.
        Initialize();
    }

    public IDocumentIo GetLicenseResult()
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        // Each call fetches the store and stream again and nothing is cached between calls. A
        // result of another type throws InvalidCastException at this cast.
        return (IDocumentIo)handlers.Execute(stream, "nr_MTeCE.%", new object[]{this}, null, null);
    }

    private void Initialize()
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        handlers.Execute(stream, "o:+=_eCE.%", new object[]{this}, null, null);
    }

    void IConfigStore.SetEnabled(bool productionMode)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        handlers.Execute(stream, "R=j)BeCE.%", new object[]{this, productionMode}, null, null);
    }

    bool IConfigStore.TryApply(ItemContext context)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        // The result is unboxed to bool, so a null result throws here instead of returning false.
        return (bool)handlers.Execute(stream, "QAF,DeCE.%", new object[]{this, context}, null, null);
    }

    bool IConfigStore.HasEntry(string warning)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        return (bool)handlers.Execute(stream, "8l=0keCE.%", new object[]{this, warning}, null, null);
    }

    void IConfigStore.RemoveEntry(string message)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        handlers.Execute(stream, ":0Q6#eCE.%", new object[]{this, message}, null, null);
    }

    bool? IConfigStore.TryCompare(string message, string name)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        // Cast to bool? rather than bool, so a null result passes through as no answer.
        return (bool?)handlers.Execute(stream, ",Z!\"CeCE.%", new object[]{this, message, name}, null, null);
    }

    bool IConfigStore.IsDirty()
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        return (bool)handlers.Execute(stream, "07ML(eCE.%", new object[]{this}, null, null);
    }

    /// <summary>
    /// Carries the owner and license context so the dialog can be shown later from this object with
    /// everything it needs.
    /// </summary>
    private sealed class LicenseDialogContext
    {
        public LicenseDialogController Host;
        public ItemContext License;
        /// <summary>
        /// Passes the stored parent window as the owner along with the license context.
        /// </summary>
        public bool ShowLicenseDialog()
        {
            return telriNor.License.UI.LicenseDialog.ValidateWindowAccess(Host.parentWindow, License);
        }
    }

    /// <summary>
    /// Holds message and caption until the prompt is shown.
    /// </summary>
    private sealed class YesNoCancelPrompt
    {
        public LicenseDialogController Host;
        public string Message;
        public string Caption;
        /// <summary>
        /// The result is Yes, No or Cancel. Closing the box without choosing returns Cancel.
        /// </summary>
        public MessageBoxResult ShowYesNoCancel()
        {
            return MessageBox.Show(Host.parentWindow, Message, Caption, MessageBoxButton.YesNoCancel);
        }
    }

    private sealed class InfoMessagePrompt
    {
        public LicenseDialogController Host;
        public string Message;
        public void ShowInfo()
        {
            // Uses the Hand icon, which WPF shows as the stop/error symbol, with a caption looked
            // up from the string table.
            MessageBox.Show(Host.parentWindow, Message, StringLookup.LoadString(-1634232616), MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }

    private sealed class RestrictionWarningPrompt
    {
        public LicenseDialogController Host;
        public string Message;
        public bool ShowRestrictionWarning()
        {
            // Returns the dialog's bool result unchanged, with the controller's window as owner.
            return telriNor.Controls.RestrictionWarningDialog.ShowRestrictionWarning(Host.parentWindow, Message);
        }
    }
}
