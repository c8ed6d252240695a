/*
 * Implements IDocumentIo to gate opening, saving and exporting on the project's camera count and
 * trial format. Open and save pass through with handled false when there are at most four cameras
 * and the format is not trial; otherwise they build a message, set handled true and return what
 * the config store's HasEntry returns for it. A blocked export hands a message to RemoveEntry and
 * returns false, and TryExportSelection uses the same conditions without any message.
 */
using telriNor;

/// <summary>
/// Limits opening, saving and exporting to projects with at most four cameras and no trial format.
/// </summary>
internal sealed class ExportValidator : IDocumentIo
{
    private readonly int revision;
    private readonly IConfigStore configStore;

    public ExportValidator(IConfigStore configStore, int revision)
    {
        this.configStore = configStore;
        this.revision = revision;
    }

    string IDocumentIo.GetFileName()
    {
        // The file name is a looked-up format pattern filled with a looked-up string and the
        // revision number.
        return string.Format(StringLookup.LoadString(-1634232316), StringLookup.LoadString(-1634232294), this.revision);
    }

    int IDocumentIo.GetRevision()
    {
        return this.revision;
    }

    void IDocumentIo.Close()
    {
        this.configStore.SetEnabled(false);
    }

    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
    {
        return AssemblyBridge.LicenseEdition.None;
    }

    /// <summary>
    /// Pushes a free, active item carrying the revision into the config store and returns true
    /// whatever TryApply does.
    /// </summary>
    bool IDocumentIo.HasChanges()
    {
        ItemContext item = new ItemContext();
        item.SetTitle(StringLookup.LoadString(-1634232213));
        item.SetMessage(string.Format(StringLookup.LoadString(-1634232256), this.revision));
        item.SetStatus(ActivationState.Free);
        item.SetPriority(FileType.Link);
        item.SetActive(true);
        item.SetPath(StringLookup.LoadString(-1634232189));
        this.configStore.TryApply(item);
        return true;
    }

    bool IDocumentIo.TryOpen(OpenSaveParameters parameters, out bool handled)
    {
        // Four cameras still pass, as the limit is inclusive; five or more build the message.
        if (parameters.CamerasCount <= 4)
        {
            handled = false;
            return true;
        }

        handled = true;
        // Seven pieces are joined with no separator: the limit of 4, a looked-up string, the
        // camera count, the same looked-up string again, an upgrade hint, another looked-up string
        // and a prompt.
        string[] parts = new string[7];
        parts[0] = ExportMessages.CameraLimit(4);
        parts[1] = StringLookup.LoadString(-1634235615);
        parts[2] = ExportMessages.OpenCameraCount(parameters.CamerasCount);
        parts[3] = StringLookup.LoadString(-1634235615);
        parts[4] = ExportMessages.UpgradeHint();
        parts[5] = StringLookup.LoadString(-1634220364);
        parts[6] = ExportMessages.ContinuePrompt();
        return this.configStore.HasEntry(string.Concat(parts));
    }

    bool IDocumentIo.TrySave(OpenSaveParameters parameters, out bool handled)
    {
        // The trial check comes first, so a trial project with six cameras gets only the
        // trial-format message.
        handled = parameters.IsTrialFormat;
        if (parameters.IsTrialFormat)
            return this.configStore.HasEntry(ExportMessages.TrialFormatSave());

        if (parameters.CamerasCount > 4)
        {
            handled = true;
            string[] parts = new string[7];
            parts[0] = ExportMessages.CameraLimit(4);
            parts[1] = StringLookup.LoadString(-1634235615);
            parts[2] = ExportMessages.SaveCameraCount(parameters.CamerasCount);
            parts[3] = StringLookup.LoadString(-1634235615);
            parts[4] = ExportMessages.UpgradeHint();
            parts[5] = StringLookup.LoadString(-1634220364);
            parts[6] = ExportMessages.ContinuePrompt();
            return this.configStore.HasEntry(string.Concat(parts));
        }

        return true;
    }

    bool IDocumentIo.TryExport(ExportParameters parameters)
    {
        // The export form of the check has no handled flag; the caller sees only false.
        if (parameters.IsTrialFormat || parameters.CamerasCount > 4)
        {
            this.configStore.RemoveEntry(ExportMessages.ExportRestricted());
            return false;
        }

        return true;
    }

    public bool TryExportSelection(ExportParameters parameters)
    {
        if (parameters.IsTrialFormat || parameters.CamerasCount > 4)
            return false;

        return true;
    }

    public string GetDirectory()
    {
        return StringLookup.LoadString(-1634232093);
    }
}
