/// <summary>
/// Contract for toggling, applying, checking, comparing and removing keyed configuration entries,
/// plus a dirty-state query.
/// </summary>
interface IConfigStore
{
  void SetEnabled(bool enabled);
  bool TryApply(ItemContext context);
  bool HasEntry(string key);
  void RemoveEntry(string key);
  bool? TryCompare(string first, string second);
  bool IsDirty();
}
