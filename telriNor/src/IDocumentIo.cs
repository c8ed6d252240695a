/// <summary>
/// Contract for one open document. It reports the document's file name, directory, revision and
/// unsaved-change state, and it opens, saves, exports whole or selection, and closes. Open and save
/// report user cancellation separately from success.
/// </summary>
internal interface IDocumentIo
{
  string GetFileName();
  int GetRevision();
  AssemblyBridge.LicenseEdition GetDocument();
  string GetDirectory();
  bool HasChanges();
  bool TryOpen(telriNor.OpenSaveParameters parameters, out bool cancelled);
  bool TrySave(telriNor.OpenSaveParameters parameters, out bool cancelled);
  bool TryExport(telriNor.ExportParameters parameters);
  bool TryExportSelection(telriNor.ExportParameters parameters);
  void Close();
}
