/*
 * Runs a list of FrameItems one after another, each as a FrameJob on the given dispatcher. Start
 * launches the first job; each completion clones the job's latest frame into the result, adds its
 * evaluation count and elapsed time to the totals, and starts the next item unless the list is
 * used up or the run was cancelled. After the last job it computes evaluations per second, invokes
 * Completed with the runner and, if RepaintOnFinish is set, repaints.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;


public sealed class FrameSequenceRunner
{
	private CharacterModel model;

	private Dispatcher dispatcher;

	private int currentIndex;

	private FrameJob currentJob;

	private DateTime startTime;

	private bool cancelled;

	private List<FrameItem> items = new List<FrameItem>();

	public bool RepaintOnFinish = true;

	public Action<object> Completed;

	private AnimationFrame result;

	public int FrameCounter;

	private int evaluationCount;

	private TimeSpan elapsed;

	private double evaluationsPerSecond;


	public FrameSequenceRunner(CharacterModel model, Dispatcher dispatcher)
	{
		this.model = model;
		this.dispatcher = dispatcher;
	}

	public int GetEvaluationCount()
	{
		
		return evaluationCount;
		
	}

	protected void SetEvaluationCount(int value)
	{
		evaluationCount = value;
	}

	public TimeSpan GetElapsed()
	{
		
		return elapsed;
		
	}

	protected void SetElapsed(TimeSpan value)
	{
		elapsed = value;
	}

	public double GetEvaluationsPerSecond()
	{
		
		return evaluationsPerSecond;
		
	}

	protected void SetEvaluationsPerSecond(double value)
	{
		evaluationsPerSecond = value;
	}

	/// <summary>
	/// Reads the item that finished last; before the first completion currentIndex is 0, so this
	/// throws ArgumentOutOfRangeException.
	/// </summary>
	public double GetLastMeasurement()
	{				
		
		return ((items[currentIndex - 1]).BestValue);
					
	}

	public AnimationFrame GetResult()
	{
		
		return result;
		
	}

	public void Cancel()
	{
		cancelled = true;
		if (currentJob != null)
		{
			currentJob.Cancel();
		}
		model.ProgressIndicator.SetEnabled(false);
	}

	public void AddItem(FrameItem item)
	{
		
		items.Add(item);					
		
	}

	public void Start()
	{
		model.ProgressIndicator.SetEnabled(true);
		startTime = DateTime.UtcNow;
		SetEvaluationCount(0);
		currentIndex = 0;
		// Items must be added before Start; an empty list throws here.
		currentJob = new FrameJob(model, items[currentIndex], dispatcher);
		currentJob.AddCompleted(OnJobCompleted);
		currentJob.Start();
	}

	private void OnJobCompleted(object a, EventArgs  b)
	{
		result = currentJob.LatestFrame().Clone();
		SetEvaluationCount(GetEvaluationCount() + currentJob.EvaluationCount());
		SetElapsed(GetElapsed() + currentJob.ElapsedTime());
		currentIndex++;
		// A job that stopped on its own cancels the whole sequence, yet the completion reporting
		// below still runs.
		if (currentJob.IsStopped())
		{
			this.Cancel();
		}
		if (currentIndex < items.Count && !cancelled)
		{
			currentJob = new FrameJob(model, items[currentIndex], dispatcher);
			currentJob.AddCompleted(OnJobCompleted);
			currentJob.Start();
			return;
		}
		// For example, 300 evaluations over 2 seconds gives 150; zero elapsed time yields infinity
		// or NaN instead of an exception.
		this.SetEvaluationsPerSecond((double)GetEvaluationCount() / GetElapsed().TotalSeconds);
		if (Completed != null)
		{
			Completed.Invoke(this);
		}
		if (RepaintOnFinish)
		{
			model.ProgressIndicator.SetEnabled(false);
			model.RepaintAndPresent();
		}
	}


}
