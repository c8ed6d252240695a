/*
 * Answers the IDocumentIo questions for the express edition. Open and save requests pass directly
 * when IsFreeFormat accepts their depth flag and camera count. Trial-format saves and exports are
 * gated separately, and other cases defer to configStore.HasEntry on a text joined from
 * ExportMessages parts and looked-up separators. Close re-enables configStore, and the fixed
 * answers report int.MaxValue as revision, pending changes and the Express edition.
 */
using telriNor;

/// <summary>
/// Open, save and export rules for the express edition.
/// </summary>
internal sealed class ExportFormatHandler : IDocumentIo
{
    private readonly IConfigStore configStore;

    public ExportFormatHandler(IConfigStore configStore)
    {
        this.configStore = configStore;
    }

    string IDocumentIo.GetFileName()
    {
        return StringLookup.LoadString(-1634232988);
    }

    int IDocumentIo.GetRevision()
    {
        return int.MaxValue;
    }

    void IDocumentIo.Close()
    {
        configStore.SetEnabled(true);
    }

    AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
    {
        return AssemblyBridge.LicenseEdition.Express;
    }

    bool IDocumentIo.HasChanges()
    {
        return true;
    }

    bool IDocumentIo.TryOpen(OpenSaveParameters parameters, out bool restricted)
    {
        // A free format opens with restricted false. Anything else is flagged restricted and
        // succeeds only if configStore.HasEntry returns true for the joined text, which carries
        // the requested camera count.
        if (IsFreeFormat(parameters))
        {
            restricted = false;
            return true;
        }

        restricted = true;
        return configStore.HasEntry(string.Concat(
            ExportMessages.CameraLimit(1),
            StringLookup.LoadString(-1634235615),
            ExportMessages.OpenCameraCount(parameters.CamerasCount),
            StringLookup.LoadString(-1634235615),
            ExportMessages.GetDepthSensor(),
            StringLookup.LoadString(-1634220364),
            ExportMessages.ContinuePrompt()));
    }

    bool IDocumentIo.TrySave(OpenSaveParameters parameters, out bool restricted)
    {
        // Trial format is checked first, so a trial save is restricted whatever its camera count.
        // A non-trial free format falls through to true with restricted left false.
        restricted = parameters.IsTrialFormat;

        if (parameters.IsTrialFormat)
            return configStore.HasEntry(ExportMessages.TrialFormatSave());

        if (!IsFreeFormat(parameters))
        {
            restricted = true;
            return configStore.HasEntry(string.Concat(
                ExportMessages.CameraLimit(1),
                StringLookup.LoadString(-1634235615),
                ExportMessages.SaveCameraCount(parameters.CamerasCount),
                StringLookup.LoadString(-1634235615),
                ExportMessages.GetDepthSensor(),
                StringLookup.LoadString(-1634220364),
                ExportMessages.ContinuePrompt()));
        }

        return true;
    }

    bool IDocumentIo.TryExportSelection(ExportParameters parameters)
    {
        return !parameters.IsTrialFormat;
    }

    bool IDocumentIo.TryExport(ExportParameters parameters)
    {
        if (parameters.IsTrialFormat)
        {
            // A trial export removes the entry from configStore and is refused, while
            // TryExportSelection refuses trial format without touching configStore.
            configStore.RemoveEntry(ExportMessages.TrialExport());
            return false;
        }

        return true;
    }

    private static bool IsFreeFormat(OpenSaveParameters parameters)
    {
        // Free means at most one camera with depth, or no camera at all. IsDepth=false with 1
        // camera returns false here, IsDepth=true with 2 cameras fails the count check below, and
        // IsDepth=false with 0 cameras returns true.
        if (!parameters.IsDepth && parameters.CamerasCount != 0)
            return false;

        return parameters.CamerasCount <= 1;
    }

    public string GetDirectory()
    {
        return StringLookup.LoadString(-1634232970);
    }
}
