/*
 * Wraps an Angles value and hands every conversion to one shared static EulerConverter, built once
 * with the arguments 1, 2, 3 and a fixed index map. Quaternion-to-angle conversion,
 * angle-to-quaternion conversion and string formatting all go through that converter, while the
 * radian and degree properties just forward to the wrapped Angles.
 */
using Microsoft.Xna.Framework;
using System.Windows;

namespace telriNor.EulerAngles
{
  public struct EulerAngles123
  {
    /// <summary>
    /// Static readonly, so every instance shares one converter; its constructor arguments decide
    /// how this type converts, and changing them changes every result.
    /// </summary>
    static readonly EulerConverter engine = new EulerConverter(1, 2, 3,
      new EulerConverter.MatrixIndexMap() { FirstAtanY = 23, FirstAtanX = 33, SinIndex = -13, SecondAtanY = 12, SecondAtanX = 11, GimbalAtanY = -21, GimbalAtanX = 22 });

    public Angles Angles;

    
    public float RX
    {
      get { return Angles.RX; }
      set { Angles.RX = value; }
    }

 
    public float RY
    {
      get { return Angles.RY; }
      set { Angles.RY = value; }
    }

    
    public float RZ
    {
      get { return Angles.RZ; }
      set { Angles.RZ = value; }
    }


    public float RXDegrees
    {
      get { return Angles.RXDegrees; }
      set { Angles.RXDegrees = value; }
    }


    public float RYDegrees
    {
      get { return Angles.RYDegrees; }
      set { Angles.RYDegrees = value; }
    }


    public float RZDegrees
    {
      get { return Angles.RZDegrees; }
      set { Angles.RZDegrees = value; }
    }
    
    
    public EulerAngles123(float rx, float ry, float rz)
    {
      Angles.RX = rx;
      Angles.RY = ry;
      Angles.RZ = rz;
    }

    public EulerAngles123(Quaternion q)
    {
      // Delegates to the static CreateFrom, which assigns Angles through its out parameter; that
      // assigns the struct's only field, as a struct constructor must.
      CreateFrom(ref q, out this);
    }

    public Quaternion ToQuaternion()
    {
      Quaternion q;

      ToQuaternion(out q);

      return q;
    }
    
    

    public void ToQuaternion(out Quaternion q)
    {
      // Passes the wrapped Angles by reference, so the converter reads this instance's fields
      // directly.
      engine.ToQuaternion(ref this.Angles, out q);
    }
    
    public override string ToString()
    {
      return engine.FormatAngles(ref this.Angles);
    }

    public static EulerAngles123 CreateFrom(Quaternion q)
    {
      EulerAngles123 ea;

      CreateFrom(ref q, out ea);

      return ea;
    }

    public static void CreateFrom(ref Quaternion q, out EulerAngles123 ea)
    {
      engine.ToEulerAngles(ref q, out ea.Angles);      
    }
    
  }
}
