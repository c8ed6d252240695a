using System;
using System.Collections.Generic;
using System.Linq;
using telriNor;
using telriNor.MotionCapture;
using Xunit;

public class LicensingTests
{
	/// <summary>
	/// The user's side of the edition handlers (LicenseDialogController in the program, which needs a
	/// window): every question is answered with Answer, every message is kept.
	/// </summary>
	private sealed class UserAnswers : IConfigStore
	{
		public bool Answer;
		public readonly List<string> Asked = new List<string>();
		public readonly List<string> Told = new List<string>();
		public void SetEnabled(bool enabled) { }
		public bool TryApply(ItemContext context) { return false; }
		public bool HasEntry(string key) { Asked.Add(key); return Answer; }
		public void RemoveEntry(string key) { Told.Add(key); }
		public bool? TryCompare(string first, string second) { return null; }
		public bool IsDirty() { return false; }
	}

	/// <summary>Nothing in the program fills OpenSaveParameters (its setters are private).</summary>
	private static OpenSaveParameters Cameras(int count)
	{
		var parameters = new OpenSaveParameters();
		typeof(OpenSaveParameters).GetProperty("CamerasCount").SetValue(parameters, count);
		return parameters;
	}

	[Fact]
	public void TrialEdition_RefusesExportAndSaysSo()
	{
		var user = new UserAnswers { Answer = true };
		IDocumentIo trial = new TrialEditionHandler(user);

		Assert.False(trial.TryExport(new ExportParameters()));
		Assert.False(trial.TryExportSelection(new ExportParameters()));
		Assert.Equal(new[] { ExportMessages.TrialExport() }, user.Told);
	}

	[Fact]
	public void BasicEdition_FiveCamerasOpenAndSaveOnlyWhenTheUserConfirms()
	{
		var user = new UserAnswers { Answer = false };
		IDocumentIo basic = ProcessingModeDescriptor.FindByMode(AssemblyBridge.LicenseEdition.Basic).CreateProcessor(user);
		bool limited;

		Assert.True(basic.TryOpen(Cameras(4), out limited));
		Assert.False(limited);
		Assert.True(basic.TrySave(Cameras(4), out limited));
		Assert.Empty(user.Asked);

		Assert.False(basic.TryOpen(Cameras(5), out limited));
		Assert.True(limited);
		Assert.False(basic.TrySave(Cameras(5), out limited));
		Assert.True(limited);
		Assert.Equal(2, user.Asked.Count);

		user.Answer = true;
		Assert.True(basic.TrySave(Cameras(5), out limited));
	}

	[Fact]
	public void NoLicence_EditionLookupYieldsNoHandler()
	{
		var user = new UserAnswers();

		Assert.Null(ProcessingModeDescriptor.FindByMode(AssemblyBridge.LicenseEdition.None).CreateProcessor(user));
		Assert.Null(ProcessingModeDescriptor.FindByMode((AssemblyBridge.LicenseEdition)7).CreateProcessor(user));
	}

	[Fact]
	public void ProductTrialKey_InvalidKeyIsRefused()
	{
		// ProductTrialKeyBox shuts the program down (exit code 2) when this is false.
		Assert.False(MocapContext.IsValidProductKey("ABCDE-FGHIJ-KLMNO-PQRST"));
	}

	[Fact]
	public void ActivationAnswer_IsRefusedWithoutTheLicensingRuntime()
	{
		// ManualSetAnswerWizardStep checks the answer so; the wizard shows what is thrown as its refusal.
		Assert.Throws<NotSupportedException>(() => AssemblyBridge.ValidateKey("ABCDE-FGHIJ-KLMNO-PQRST"));
	}

	[Fact]
	public void StartTrial_EmailChecksRejectHarmlessMistakes()
	{
		Assert.False(ReservedKeywords.MatchesKeywordPattern("jane.doe.example.com"));

		// A reserved word at the start, whatever its case, is refused.
		Assert.True(ReservedKeywords.StartsWithKeyword(ReservedKeywords.Keywords.Last().ToUpperInvariant() + "@example.com"));
		Assert.False(ReservedKeywords.StartsWithKeyword("jane@example.com"));
	}
}
