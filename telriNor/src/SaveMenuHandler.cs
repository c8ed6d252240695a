/*
 * Handles document open, save and export requests in a restricted mode by sending messages to the
 * host instead of doing file work. Close disables the host, and no license edition is reported.
 * Open is always flagged as cancelled. Save clears the cancel flag only for trial-format output,
 * and both export paths return false.
 */
using telriNor;

internal sealed class SaveMenuHandler : IDocumentIo {
  private readonly IConfigStore host;

  public SaveMenuHandler(IConfigStore host) {
    this.host = host;
  }

  string IDocumentIo.GetFileName() {
    return "Autodesk FBX";
  }

  int IDocumentIo.GetRevision() {
    return int.MinValue;
  }

  void IDocumentIo.Close() {
    this.host.SetEnabled(false);
  }

  AssemblyBridge.LicenseEdition IDocumentIo.GetDocument() {
    return AssemblyBridge.LicenseEdition.None;
  }

  bool IDocumentIo.HasChanges() {
    // Builds an expired-status, model-type item and passes it to the host through TryApply. The
    // result is ignored, and true is always returned.
    ItemContext context = new ItemContext();
    context.SetTitle("Save As FBX Files");
    context.SetMessage(StringLookup.LoadString(-1634235779));
    context.SetStatus(ActivationState.Expired);
    context.SetPriority(FileType.Model);
    context.SetActive(true);
    context.SetPath(StringLookup.LoadString(-1634233039));
    this.host.TryApply(context);

    return true;
  }

  bool IDocumentIo.TryOpen(OpenSaveParameters osp, out bool isCancel) {
    // isCancel is set before the prompt, so callers see a cancel whatever HasEntry returns.
    isCancel = true;
    return this.host.HasEntry(
        ExportMessages.cyz() +
        "\n" +
        ExportMessages.UpgradeHint() +
        StringLookup.LoadString(-1634220364) +
        ExportMessages.ContinuePrompt());
  }

  bool IDocumentIo.TrySave(OpenSaveParameters osp, out bool isCancel) {
    // For trial-format output isCancel is false and only the trial-save message is shown. Any
    // other format gets the upgrade prompt and is cancelled.
    isCancel = osp.IsTrialFormat;
    if (osp.IsTrialFormat) {
      return this.host.HasEntry(ExportMessages.TrialFormatSave());
    }
    isCancel = true;
    return this.host.HasEntry(
        ExportMessages.cyz() +
        "\n" +
        ExportMessages.UpgradeHint() +
        StringLookup.LoadString(-1634220364) +
        ExportMessages.ContinuePrompt());
  }

  bool IDocumentIo.TryExport(ExportParameters expp) {
    // Removes the trial-export entry from the host and reports that nothing was exported.
    this.host.RemoveEntry(ExportMessages.TrialExport());
    return false;
  }

  public bool TryExportSelection(ExportParameters ectx) {
    return false;
  }

  public string GetDirectory() {
    return "Autodesk FBX";
  }
}
