/*
 * Implements IDocumentIo with fixed answers for name, revision, document and directory. Close and
 * every open, save and export method throw InvalidOperationException. Only HasChanges does work,
 * delegating to the config store.
 */
using System;
using telriNor;

internal sealed class OpenSaveHandler : IDocumentIo
{
    private readonly IConfigStore _configStore;

    #region Ctor

    public OpenSaveHandler(IConfigStore configStore)
    {
        _configStore = configStore;
    }

    #endregion

    #region Implementation of IDocumentIo

    string IDocumentIo.GetFileName() { return "Brow Data Solver"; }
    int IDocumentIo.GetRevision() { return int.MinValue; }
    void IDocumentIo.Close() { throw new InvalidOperationException(); }
    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument() { return AssemblyBridge.LicenseEdition.None; }

    /// <summary>
    /// No document state is checked. Each call builds a new ItemContext with looked-up texts,
    /// Blocked status and Project priority, and the result is whatever _configStore.TryApply
    /// returns for it.
    /// </summary>
    bool IDocumentIo.HasChanges()
    {
        var context = new ItemContext();
        context.SetTitle(StringLookup.LoadString(-1634230548));
        context.SetMessage(StringLookup.LoadString(-1634230569));
        context.SetStatus(ActivationState.Blocked);
        context.SetPriority(FileType.Project);
        context.SetDescription(StringLookup.LoadString(-1634231814));
        context.SetPath(StringLookup.LoadString(-1634232892));

        return _configStore.TryApply(context);
    }

    bool IDocumentIo.TryOpen(OpenSaveParameters os, out bool frameProcessed) { throw new InvalidOperationException(); }
    bool IDocumentIo.TrySave(OpenSaveParameters os, out bool frameProcessed) { throw new InvalidOperationException(); }
    bool IDocumentIo.TryExport(ExportParameters e) { throw new InvalidOperationException(); }
    public bool TryExportSelection(ExportParameters e) { throw new InvalidOperationException(); }
    public string GetDirectory() { return string.Empty; }

    #endregion
}
