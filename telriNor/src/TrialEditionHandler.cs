/*
 * Handles document I/O for the trial. It reports no licence edition and the lowest revision, and
 * disables the config store on Close. HasChanges posts a deactivated, HTML-flagged item to the
 * store. Opening and non-trial saving succeed only when the store holds an entry built from
 * several message strings, and every export is refused.
 */
using telriNor;

sealed class TrialEditionHandler : IDocumentIo
{
    private readonly IConfigStore Parent;

    public TrialEditionHandler(IConfigStore parent)
    {
        Parent = parent;
    }

    #region IDocumentIo Members

    string IDocumentIo.GetFileName()
    {
        return StringLookup.LoadString(-1634235646);
    }

    int IDocumentIo.GetRevision()
    {
        return int.MinValue;
    }

    void IDocumentIo.Close()
    {
        Parent.SetEnabled(false);
    }

    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
    {
        return AssemblyBridge.LicenseEdition.None;
    }

    bool IDocumentIo.HasChanges()
    {
        // The item is built fresh on each call and handed to the store. The method reports changes
        // whatever TryApply does.
        ItemContext item = new ItemContext();
        item.SetTitle(StringLookup.LoadString(-1634235624));
        item.SetMessage(StringLookup.LoadString(-1634235522));
        item.SetStatus(ActivationState.Deactivated);
        item.SetPriority(FileType.Html);
        item.SetActive(true);
        item.SetPath(StringLookup.LoadString(-1634235868));
        Parent.TryApply(item);
        return true;
    }

    bool IDocumentIo.TryOpen(OpenSaveParameters s, out bool usedAsDefault)
    {
        // Unlike the standard handler, opening is always marked as a default, and its result
        // depends on the store entry.
        usedAsDefault = true;
        return Parent.HasEntry(string.Concat(
            ExportMessages.cza(),
            StringLookup.LoadString(-1634235615),
            ExportMessages.UpgradeHint(),
            StringLookup.LoadString(-1634220364),
            ExportMessages.ContinuePrompt()));
    }

    bool IDocumentIo.TrySave(OpenSaveParameters s, out bool usedAsDefault)
    {
        usedAsDefault = s.IsTrialFormat;

        if (s.IsTrialFormat)
            return Parent.HasEntry(ExportMessages.TrialFormatSave());

        // The non-trial branch replaces the false set above with true and checks the same
        // concatenated entry that TryOpen uses.
        usedAsDefault = true;
        return Parent.HasEntry(string.Concat(
            ExportMessages.cza(),
            StringLookup.LoadString(-1634235615),
            ExportMessages.UpgradeHint(),
            StringLookup.LoadString(-1634220364),
            ExportMessages.ContinuePrompt()));
    }

    bool IDocumentIo.TryExport(ExportParameters format)
    {
        // Removes the trial-export entry and refuses the export whatever the format.
        Parent.RemoveEntry(ExportMessages.TrialExport());
        return false;
    }

    /// <summary>
    /// Every selection export is refused, whatever the format.
    /// </summary>
    public bool TryExportSelection(ExportParameters format)
    {
        return false;
    }

    public string GetDirectory()
    {
        // Returns the same looked-up string as GetFileName.
        return StringLookup.LoadString(-1634235646);
    }

    #endregion
}
