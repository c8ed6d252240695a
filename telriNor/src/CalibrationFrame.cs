using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Colors = Microsoft.Xna.Framework.Graphics.Color;

public sealed class CalibrationFrame
{
    public Vector2[] Points;
    public Vector3 Position;
    public bool IsActive;
    public bool IsLocked;
    public bool[] Mask;

    /// <summary>
    /// Not serialized, so a loaded frame starts with false and null caches.
    /// </summary>
    [NonSerialized]
    public bool Dirty;

    [NonSerialized]
    internal PlanarRegionDetector.PlanarRegion[][] ChildCache;

    [NonSerialized]
    internal bool[][] VisibilityCache;

    /// <summary>
    /// Points and Mask are copied into new arrays. The non-serialized caches, however, are still
    /// shared with the original through MemberwiseClone.
    /// </summary>
    public CalibrationFrame Clone()
    {
        CalibrationFrame copy = (CalibrationFrame)MemberwiseClone();
        if (Points != null)
        {
            copy.Points = new Vector2[Points.Length];
            Array.Copy(Points, copy.Points, Points.Length);
        }

        if (Mask != null)
        {
            copy.Mask = new bool[Mask.Length];
            Array.Copy(Mask, copy.Mask, Mask.Length);
        }

        return copy;
    }

    public bool IsFlagSet(int index)
    {
        // A missing mask reads as all flags clear. With a mask present, an index outside it
        // throws.
        if (Mask == null)
        {
            return false;
        }

        return Mask[index];
    }
}
