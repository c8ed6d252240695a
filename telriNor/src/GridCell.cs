/// <summary>
/// A mutable value type holding a minimum and a maximum period as two public integers.
/// </summary>
public struct GridCell
{
  public int PeriodMin;
  public int PeriodMax;
}
