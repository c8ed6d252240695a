/*
 * Project kinds with explicit values; the enum default 0 is V1_0Beta, and Trial is negative.
 */
namespace telriNor.MotionCapture
{
  enum ProjectKind
  {
    V1_0Beta = 0,

    V1_0Full = 10,
    V1_0Trial = -10,
  }
}
