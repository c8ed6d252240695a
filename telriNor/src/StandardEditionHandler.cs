/*
 * Handles document I/O for the standard edition. It reports the Standard licence edition and the
 * highest possible revision, always reports changes, and re-enables the config store on Close.
 * Opening always succeeds. Trial-format saves and exports are governed by store entries.
 */
using telriNor;

sealed class StandardEditionHandler : IDocumentIo
{
    private readonly IConfigStore Parent;

    public StandardEditionHandler(IConfigStore parent)
    {
        Parent = parent;
    }

    #region IDocumentIo Members

    string IDocumentIo.GetFileName()
    {
        return StringLookup.LoadString(-1634231846);
    }

    int IDocumentIo.GetRevision()
    {
        // The largest int value is the highest revision any handler can report, while the trial
        // handler reports the lowest.
        return int.MaxValue;
    }

    void IDocumentIo.Close()
    {
        Parent.SetEnabled(true);
    }

    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
    {
        return AssemblyBridge.LicenseEdition.Standard;
    }

    bool IDocumentIo.HasChanges()
    {
        return true;
    }

    bool IDocumentIo.TryOpen(OpenSaveParameters s, out bool usedAsDefault)
    {
        usedAsDefault = false;
        // Opening succeeds for every parameter set and is never marked as a default.
        return true;
    }

    bool IDocumentIo.TrySave(OpenSaveParameters s, out bool usedAsDefault)
    {
        // A trial-format save succeeds only when the store has the trial-save entry. Other formats always
        // succeed.
        usedAsDefault = s.IsTrialFormat;

        if (s.IsTrialFormat)
            return Parent.HasEntry(ExportMessages.TrialFormatSave());

        return true;
    }

    bool IDocumentIo.TryExport(ExportParameters format)
    {
        if (format.IsTrialFormat)
        {
            // The trial-export entry is removed before the trial-format export is refused.
            Parent.RemoveEntry(ExportMessages.TrialExport());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike TryExport, this leaves the store untouched and simply refuses trial formats.
    /// </summary>
    public bool TryExportSelection(ExportParameters format)
    {
        return !format.IsTrialFormat;
    }

    public string GetDirectory()
    {
        return StringLookup.LoadString(-1634232275);
    }

    #endregion
}
