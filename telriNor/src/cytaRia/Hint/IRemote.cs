using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace cytaRia.Hint
{
  public enum HintPosition { Auto, LeftTop, LeftBottom, RightTop, RightBottom }
}

/// <summary>
/// State object that can be validated, reset, cloned and watched for changes.
/// </summary>
interface IObservableState
{
  bool IsValid();
  void Reset();
  IObservableState Clone();

  bool IsEmpty();

  void AddChanged(EventHandler handler);
  void RemoveChanged(EventHandler handler);
}
