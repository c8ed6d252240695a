/*
 * A Session-bound node in a parent-linked hierarchy, with a label, an enabled flag, refresh, and
 * change notification.
 */
using System;

internal interface ISessionNode
{
  Session GetSession();
  string GetLabel();
  void Refresh();
  ISessionNode GetParent();
  bool IsEnabled();
  void AddChangedHandler(EventHandler handler);
  void RemoveChangedHandler(EventHandler handler);
}
