// Stand-in for XNA Game Studio 3.1 (Microsoft.Xna.Framework), which no registry serves: Color (packed
// A8R8G8B8, so B,G,R,A in memory) and the packed vectors (halves through System.Half).
using System;
using System.Drawing;

namespace Microsoft.Xna.Framework.Graphics
{
    [Serializable]
    public struct Color
    {
        uint packed;
        public Color(byte r, byte g, byte b) : this(r, g, b, 255) { }
        public Color(byte r, byte g, byte b, byte a) { packed = (uint)(a << 24 | r << 16 | g << 8 | b); }
        public Color(Vector3 v) : this(new Vector4(v, 1)) { }
        public Color(Vector4 v) : this(F(v.X), F(v.Y), F(v.Z), F(v.W)) { }
        public Color(Color rgb, float a) : this(rgb.R, rgb.G, rgb.B, F(a)) { }
        static byte F(float f) => (byte)MathF.Round(Math.Clamp(f, 0, 1) * 255);
        public byte R => (byte)(packed >> 16);
        public byte G => (byte)(packed >> 8);
        public byte B => (byte)packed;
        public byte A => (byte)(packed >> 24);
        public Vector3 ToVector3() => new Vector3(R / 255f, G / 255f, B / 255f);
        public Vector4 ToVector4() => new Vector4(ToVector3(), A / 255f);
        public static bool operator ==(Color a, Color b) => a.packed == b.packed;
        public static bool operator !=(Color a, Color b) => a.packed != b.packed;
        public override bool Equals(object o) => o is Color c && c.packed == packed;
        public override int GetHashCode() => (int)packed;

        static Color K(KnownColor k) => new Color { packed = (uint)System.Drawing.Color.FromKnownColor(k).ToArgb() };
        public static Color TransparentBlack => default;
        public static Color Black => K(KnownColor.Black);
        public static Color Blue => K(KnownColor.Blue);
        public static Color BlueViolet => K(KnownColor.BlueViolet);
        public static Color Coral => K(KnownColor.Coral);
        public static Color CornflowerBlue => K(KnownColor.CornflowerBlue);
        public static Color Cyan => K(KnownColor.Cyan);
        public static Color Gray => K(KnownColor.Gray);
        public static Color Green => K(KnownColor.Green);
        public static Color GreenYellow => K(KnownColor.GreenYellow);
        public static Color Indigo => K(KnownColor.Indigo);
        public static Color LightGreen => K(KnownColor.LightGreen);
        public static Color Magenta => K(KnownColor.Magenta);
        public static Color Orange => K(KnownColor.Orange);
        public static Color OrangeRed => K(KnownColor.OrangeRed);
        public static Color Pink => K(KnownColor.Pink);
        public static Color Red => K(KnownColor.Red);
        public static Color Turquoise => K(KnownColor.Turquoise);
        public static Color Violet => K(KnownColor.Violet);
        public static Color White => K(KnownColor.White);
        public static Color Yellow => K(KnownColor.Yellow);
        public static Color YellowGreen => K(KnownColor.YellowGreen);
    }
}

namespace Microsoft.Xna.Framework.Graphics.PackedVector
{
    [Serializable]
    public struct HalfVector2
    {
        uint packed;
        public Vector2 ToVector2() => new Vector2(HalfVector4.F(packed), HalfVector4.F(packed >> 16));
    }

    [Serializable]
    public struct HalfVector4
    {
        ulong packed;
        public HalfVector4(float x, float y, float z, float w) { packed = H(x) | H(y) << 16 | H(z) << 32 | H(w) << 48; }
        public HalfVector4(Vector4 v) : this(v.X, v.Y, v.Z, v.W) { }
        public Vector4 ToVector4() => new Vector4(F(packed), F(packed >> 16), F(packed >> 32), F(packed >> 48));
        static ulong H(float f) => BitConverter.HalfToUInt16Bits((Half)f);
        internal static float F(ulong bits) => (float)BitConverter.UInt16BitsToHalf((ushort)bits);
    }

    [Serializable]
    public struct Byte4
    {
        uint packed;
        public Byte4(Vector4 v) { packed = B(v.X) | B(v.Y) << 8 | B(v.Z) << 16 | B(v.W) << 24; }
        static uint B(float f) => (uint)MathF.Round(Math.Clamp(f, 0, 255));
        public Vector4 ToVector4() => new Vector4((byte)packed, (byte)(packed >> 8), (byte)(packed >> 16), (byte)(packed >> 24));
    }
}
