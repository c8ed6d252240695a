using System;
using telriNor;

internal sealed class SaveDialogPresenter : IDocumentIo
{
	private readonly IConfigStore configStore;

	public SaveDialogPresenter(IConfigStore configStore)
	{
		this.configStore = configStore;
	}

	string IDocumentIo.GetFileName()
	{
		return StringLookup.LoadString(-1634233024);
	}

	/// <summary>
	/// Returns int.MinValue on every call, whatever the state.
	/// </summary>
	int IDocumentIo.GetRevision()
	{
		return int.MinValue;
	}

	/// <summary>
	/// Close, open, save and export always throw InvalidOperationException, so callers must not
	/// invoke them on this presenter.
	/// </summary>
	void IDocumentIo.Close()
	{
		throw new InvalidOperationException();
	}

	AssemblyBridge.LicenseEdition IDocumentIo.GetDocument()
	{
		return AssemblyBridge.LicenseEdition.None;
	}

	/// <summary>
	/// Returns the result of configStore.TryApply on a freshly built context. It does not compare
	/// against any saved state.
	/// </summary>
	bool IDocumentIo.HasChanges()
	{
		ItemContext context = new ItemContext();
		context.SetTitle(StringLookup.LoadString(-1634233008));
		context.SetMessage(StringLookup.LoadString(-1634232897));
		context.SetStatus(ActivationState.Default);
		context.SetPriority(FileType.Configuration);
		context.SetActive(true);
		context.SetPath(StringLookup.LoadString(-1634232892));
		return configStore.TryApply(context);
	}

	bool IDocumentIo.TryOpen(OpenSaveParameters parameters, out bool cancelled)
	{
		throw new InvalidOperationException();
	}

	bool IDocumentIo.TrySave(OpenSaveParameters parameters, out bool cancelled)
	{
		throw new InvalidOperationException();
	}

	bool IDocumentIo.TryExport(ExportParameters parameters)
	{
		throw new InvalidOperationException();
	}

	public bool TryExportSelection(ExportParameters parameters)
	{
		throw new InvalidOperationException();
	}

	public string GetDirectory()
	{
		return string.Empty;
	}
}
