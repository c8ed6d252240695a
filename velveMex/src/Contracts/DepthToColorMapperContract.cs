/*
 * An abstract mapper whose Map ignores every input and reports color coordinates (0, 0).
 */
namespace velveMex.Contracts
{
  abstract class DepthToColorMapperContract : IDepthToColorMapper
  {
    public void Map( int depthX, int depthY, short depthInMm, out int colorX, out int colorY )
    {
      colorX = default( int );
      colorY = default( int );
    }
  }
}
