public struct GridCell
{
  public int Column;
  public int Row;
}
