/// <summary>
/// Activation states numbered zero through six, with zero as the default.
/// </summary>
internal enum ActivationState
{
  Default = 0,
  Free = 1,
  Expired = 2,
  New = 3,
  Key = 4,
  Blocked = 5,
  Deactivated = 6,
}
