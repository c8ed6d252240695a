/*
 * Video stream formats with fixed values 0, 2 and 3; 1 is unassigned.
 */
namespace telriNor.Video
{
  public enum VideoFormat
  {
    Color = 0,
    Depth = 2,
    DepthAndColor = 3
  }
}
