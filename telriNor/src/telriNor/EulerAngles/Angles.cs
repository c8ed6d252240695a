/*
 * Holds three rotation angles in radians as public fields, with degree properties that convert
 * through the XNA MathHelper on each get and set.
 */
using Microsoft.Xna.Framework;
using System.Windows.Media.Media3D;
using System.Windows;

namespace telriNor.EulerAngles
{
  public struct Angles
  {
    public float RX;
    public float RY;
    public float RZ;

    /// <summary>
    /// Returns the default struct value, so all three angles are zero.
    /// </summary>
    public static Angles Zero { get { return new Angles(); } }

    public float RXDegrees
    {
      get { return MathHelper.ToDegrees(RX); }
      set {   RX = MathHelper.ToRadians(value); }
    }

    public float RYDegrees
    {
      get { return MathHelper.ToDegrees(RY); }
      set { RY = MathHelper.ToRadians(value); }
    }

    public float RZDegrees
    {
      get { return MathHelper.ToDegrees(RZ); }
      set { RZ = MathHelper.ToRadians(value); }
    }

  }
}
