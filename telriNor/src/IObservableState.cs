using System;

/// <summary>
/// A wizard page: it tells whether it is the last one and whether Next is enabled, can be reset,
/// creates the page that follows it and is watched for changes.
/// </summary>
interface IObservableState
{
  bool IsLastStep();
  void Reset();
  IObservableState CreateNextStep();

  bool IsNextEnabled();

  void AddChanged(EventHandler handler);
  void RemoveChanged(EventHandler handler);
}
