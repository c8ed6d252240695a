/// <summary>
/// Answers IDocumentIo calls without reading or writing files. Open, save and both exports each
/// remove the store entry keyed by ExportMessages.cze() and return false. Change tracking defers to
/// the store's dirty flag, and the file name and directory come from the same looked-up string.
/// </summary>
internal sealed class DocumentHandler : IDocumentIo {
    private readonly IConfigStore configStore;

    public DocumentHandler(IConfigStore store) {
        configStore = store;
    }

    string IDocumentIo.GetFileName() {
        return StringLookup.LoadString(-1634230142);
    }

    int IDocumentIo.GetRevision() {
        return int.MinValue;
    }

    void IDocumentIo.Close() {
        configStore.IsDirty();
    }

    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument() {
        return AssemblyBridge.LicenseEdition.None;
    }

    bool IDocumentIo.HasChanges() {
        return configStore.IsDirty();
    }

    /// <summary>
    /// Reports the request as handled even though it returns false.
    /// </summary>
    bool IDocumentIo.TryOpen(telriNor.OpenSaveParameters parameters, out bool handled) {
        configStore.RemoveEntry(ExportMessages.cze());
        handled = true;
        return false;
    }

    bool IDocumentIo.TrySave(telriNor.OpenSaveParameters parameters, out bool handled) {
        configStore.RemoveEntry(ExportMessages.cze());
        handled = true;
        return false;
    }

    bool IDocumentIo.TryExport(telriNor.ExportParameters parameters) {
        configStore.RemoveEntry(ExportMessages.cze());
        return false;
    }

    public bool TryExportSelection(telriNor.ExportParameters parameters) {
        configStore.RemoveEntry(ExportMessages.cze());
        return false;
    }

    public string GetDirectory() {
        return StringLookup.LoadString(-1634230142);
    }
}
