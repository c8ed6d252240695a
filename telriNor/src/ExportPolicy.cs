/*
 * Applies basic-edition limits to opening, saving and exporting. Up to four cameras pass freely
 * and trial-format files cannot be exported. In over-limit cases the code builds a message and
 * returns the config store's HasEntry result for it.
 */
using telriNor;

internal sealed class ExportPolicy : IDocumentIo
{
	private const int MaxCameras = 4;

	private readonly IConfigStore store;

	public ExportPolicy(IConfigStore store)
	{
		this.store = store;
	}

	string IDocumentIo.GetFileName()
	{
		return StringLookup.LoadString(-1634236195);
	}

	int IDocumentIo.GetRevision()
	{
		return int.MaxValue;
	}

	void IDocumentIo.Close()
	{
		store.SetEnabled(true);
	}

	AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
	{
		return AssemblyBridge.LicenseEdition.Basic;
	}

	bool IDocumentIo.HasChanges()
	{
		return true;
	}

	bool IDocumentIo.TryOpen(OpenSaveParameters parameters, out bool limited)
	{
		// Example: 4 cameras open with limited false. With 5, limited is set and the result is
		// whatever the store reports for the message.
		if (parameters.CamerasCount <= MaxCameras)
		{
			limited = false;
			return true;
		}
		limited = true;
		string message = string.Concat(new string[]
		{
			ExportMessages.CameraLimit(MaxCameras),
			StringLookup.LoadString(-1634235615),
			ExportMessages.OpenCameraCount(parameters.CamerasCount),
			StringLookup.LoadString(-1634235615),
			ExportMessages.UpgradeHint(),
			StringLookup.LoadString(-1634220364),
			ExportMessages.ContinuePrompt()
		});
		return store.HasEntry(message);
	}

	bool IDocumentIo.TrySave(OpenSaveParameters parameters, out bool limited)
	{
		// Trial format is checked first, so a trial file with too many cameras gets only the
		// trial-format message.
		limited = parameters.IsTrialFormat;
		if (parameters.IsTrialFormat)
		{
			return store.HasEntry(ExportMessages.TrialFormatSave());
		}
		if (parameters.CamerasCount > MaxCameras)
		{
			limited = true;
			string message = string.Concat(new string[]
			{
				ExportMessages.CameraLimit(MaxCameras),
				StringLookup.LoadString(-1634235615),
				ExportMessages.SaveCameraCount(parameters.CamerasCount),
				StringLookup.LoadString(-1634235615),
				ExportMessages.UpgradeHint(),
				StringLookup.LoadString(-1634220364),
				ExportMessages.ContinuePrompt()
			});
			return store.HasEntry(message);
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
			// Rejects a trial-format export after removing the trial-export entry from the store.
			store.RemoveEntry(ExportMessages.TrialExport());
			return false;
		}
		return true;
	}

	public string GetDirectory()
	{
		return StringLookup.LoadString(-1634235594);
	}
}
