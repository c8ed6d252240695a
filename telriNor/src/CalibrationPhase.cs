/*
 * Drives a calibration stage: it makes sure the project has one CalibrationFrame per frame, starts
 * the pending step when the stage begins, and keeps the progress indicator on while frames
 * advance. When the current frame reaches EndFrame it creates a CalibrationRun and holds back the
 * base frame advance until OnCalibrationCompleted is reached. currentStep tracks the active step
 * so OnStop can halt it.
 */
using System;

internal sealed class CalibrationPhase : Stage
{
	private ProcessingStep currentStep;

	private readonly bool calibrationOption;

	private readonly PendingStage pendingStage;

	protected override void OnInitialize()
	{
		dzz.Scene.ProgressIndicator.SetEnabled(true);
		// Existing calibration frames are kept; the array, sized to Frames.Length, is built only
		// when none exists yet.
		if (dzz.Project.CalibrationFrames == null)
		{
			dzz.Project.CalibrationFrames = new CalibrationFrame[dzz.Project.Frames.Length];
			for (int i = 0; i < dzz.Project.CalibrationFrames.Length; i++)
			{
				dzz.Project.CalibrationFrames[i] = new CalibrationFrame();
			}
		}
	}

	protected override void OnBegin()
	{
		currentStep = pendingStage;
		currentStep.__n6714e7fad5e970f436de0170();
	}

	protected override void OnFrameAdvanced()
	{
		if (dzz.CurrentFrame >= EndFrame)
		{
			CalibrationRun run = new CalibrationRun(dzz, calibrationOption);
			currentStep = run;
			run.bwt(OnCalibrationCompleted);
			run.__n6714e7fad5e970f436de0170();
		}
		else
		{
			// Before EndFrame no run is started: the indicator goes off and the stage advances at
			// once.
			dzz.Scene.ProgressIndicator.SetEnabled(false);
			dzz.Scene.RepaintAndPresent();
			base.OnFrameAdvanced();
		}
	}

	private void OnCalibrationCompleted(object a, EventArgs b)
	{
		currentStep = null;
		dzz.Scene.ProgressIndicator.SetEnabled(false);
		dzz.Scene.RepaintAndPresent();
		base.OnFrameAdvanced();
	}

	public override void OnStop()
	{
		base.OnStop();
		if (currentStep != null)
		{
			currentStep.__nc503d67a2635019ca60e5869();
			currentStep = null;
		}
		dzz.Scene.ProgressIndicator.SetEnabled(false);
		dzz.Scene.RepaintAndPresent();
	}

	private sealed class CleanupHandler
	{
		public CalibrationPhase owner;

		public telriNor.MotionCapture.MocapContext context;

		public void HandleCompleted(object a, EventArgs b)
		{
			owner.currentStep = null;
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			context.Scene.RepaintAndPresent();
			owner.bul();
		}
	}


}
