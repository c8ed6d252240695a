/*
 * Four ways to reset camera positions: half or full circle, each with a reverse variant.
 */
namespace telriNor.SceneGraph
{
  public enum ResetCameraPositionsMode
  {
    HalfCircle,
    HalfCircleReverse,
    FullCircle,
    FullCircleReverse
  }
}
