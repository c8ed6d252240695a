using System;

using telriNor;

internal sealed class ProjectFormatHandler : IDocumentIo
{
    private readonly IConfigStore _store;

    public ProjectFormatHandler(IConfigStore store)
    {
        _store = store;
    }

    string IDocumentIo.GetFileName()
    {
        return StringLookup.LoadString(-1634232885);
    }

    int IDocumentIo.GetRevision()
    {
        return Int32.MaxValue;
    }

    void IDocumentIo.Close()
    {
        _store.RemoveEntry(StringLookup.LoadString(-1634232871));
    }

    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
    {
        return AssemblyBridge.LicenseEdition.Standard;
    }

    bool IDocumentIo.HasChanges()
    {
        return true;
    }

    /// <summary>
    /// Opening always succeeds and never reports a file as open.
    /// </summary>
    bool IDocumentIo.TryOpen(OpenSaveParameters parameters, out bool fileOpen)
    {
        fileOpen = false;
        return true;
    }

    bool IDocumentIo.TrySave(OpenSaveParameters parameters, out bool requireActivation)
    {
        // Trial-format saves need activation unless the stored comparison is true, and fail when
        // it is null; other saves always succeed without activation.
        requireActivation = parameters.IsTrialFormat;

        if (parameters.IsTrialFormat)
        {
            var savedValue = _store.TryCompare(StringLookup.LoadString(-1634233328), StringLookup.LoadString(-1634232420));

            if (savedValue != null && savedValue.Value)
                requireActivation = false;

            return savedValue != null;
        }

        return true;
    }

    bool IDocumentIo.TryExport(ExportParameters parameters)
    {
        return true;
    }

    public bool TryExportSelection(ExportParameters parameters)
    {
        return true;
    }

    public string GetDirectory()
    {
        return StringLookup.LoadString(-1634232885);
    }
}
