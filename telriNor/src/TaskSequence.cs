/*
 * Runs added steps one after another. Start launches the first, and each step's completion
 * advances the index and starts the next. The sequence raises its own completion after the last
 * step, or as soon as a step completes after cancellation. An empty sequence completes
 * immediately.
 */
using System;
using System.Collections.Generic;

class TaskSequence : ProcessingStep
{
    private int currentIndex;
    
    private List<ProcessingStep> steps = new List<ProcessingStep>();

    public TaskSequence()
    {
    }
    
    public void Add(ProcessingStep step)
    {

        steps.Add(step);            

        step.AddCompletedHandler(OnStepCompleted);
    }
    
    private void OnStepCompleted(object sender, EventArgs e)
    {
        currentIndex++;

        if (currentIndex < steps.Count)
        {
            if (!IsCancelled)
            {
                steps[currentIndex].Start();
                return;
            }
        }

        OnCompleted();
    }
    
    public override void Start()
    {
        if (steps.Count > 0)
        {
            currentIndex = 0;
            steps[currentIndex].Start();
        }
        else
        {
            // Nothing to do
            OnCompleted();
        }
    }

    /// <summary>
    /// Cancel reaches every step, including ones not yet started.
    /// </summary>
    public override void Cancel()
    {
        base.Cancel();
        
        for (int i = 0; i < steps.Count; i++)
        {
            steps[i].Cancel();
        }
    }
}
