/*
 * Prepares one calibration frame across all project cameras. Each camera has a DepthSampler and a
 * PlanarRegionDetector built on that sampler's grid. Start queues GrabCurrentImage, which samples
 * every camera and then queues DetectRegions, which in turn queues OnCompleted, so the steps run
 * in that order on the dispatcher. Detected regions are cached per camera on the current
 * CalibrationFrame, and only cameras without cached regions are detected again.
 */
using System.Linq;
using System.Threading;
using telriNor.MotionCapture;
using Microsoft.Xna.Framework.Graphics;

internal sealed class PendingStage: ProcessingStep
{
	private readonly MocapContext context;

	private readonly DepthSampler[] samplers;

	private readonly PlanarRegionDetector[] detectors;

	public PendingStage(MocapContext context)
	{
		this.context = context;
		var cameras = context.Project.Cameras;
		this.samplers = new DepthSampler[cameras.Count];
		this.detectors = new PlanarRegionDetector[cameras.Count];
		for (int i = 0; i < this.samplers.Length; i++)
		{
			this.samplers[i] = new DepthSampler(cameras[i]);
			// Index i pairs a sampler and a detector for the same camera.
			this.detectors[i] = new PlanarRegionDetector(this.samplers[i].GetGrid());
		}
	}

	public override void Start()
	{
		this.InvokeOnDispatcher(new Callback(this.GrabCurrentImage));
	}

	private void GrabCurrentImage()
	{
		this.GrabCurrentImageMain();
		this.InvokeOnDispatcher(new Callback(this.DetectRegions));
	}

	private void DetectRegions()
	{
		CalibrationFrame frame = this.context.Project.CalibrationFrames[this.context.CurrentFrame];
		// Both caches are created on first use, with one slot per camera.
		if (frame.ChildCache == null)
		{
			frame.ChildCache = new PlanarRegionDetector.PlanarRegion[this.detectors.Length][];
		}
		if (frame.VisibilityCache == null)
		{
			frame.VisibilityCache = new bool[this.detectors.Length][];
		}

		ManualResetEvent[] allDone = new ManualResetEvent[this.detectors.Length];
		// All missing detections are started before any wait, so the cameras are processed in the
		// background side by side.
		for (int i = this.detectors.Length - 1; i >= 0; i--)
		{
			if (frame.ChildCache[i] == null)
			{
				ManualResetEvent done = new ManualResetEvent(false);
				this.detectors[i].DetectInBackground(() => done.Set());
				allDone[i] = done;
			}
		}

		for (int i = this.detectors.Length - 1; i >= 0; i--)
		{
			// A null event means that camera's regions were already cached, so nothing is waited
			// for.
			if (allDone[i] != null)
			{
				allDone[i].WaitOne();
				lock (this.detectors[i])
				{
					frame.ChildCache[i] = this.detectors[i].GetRegions().ToArray();
					// One visibility flag per detected region, all starting false.
					frame.VisibilityCache[i] = new bool[frame.ChildCache[i].Length];
				}
			}
		}
		this.InvokeOnDispatcher(new Callback(this.OnCompleted));
	}

	private void GrabCurrentImageMain()
	{
		for (int n = 0; n < this.samplers.Length; n++)
		{
			Texture2D rgb = this.context.Scene.PrimaryForeground[n];
			RestorableTexture2D back = this.context.Scene.PrimaryBackground[n];

			this.samplers[n].SampleDepths(rgb, back, this.context.GraphicsDevice);
			this.context.Scene.RepaintAndPresent();
		}
	}
}
