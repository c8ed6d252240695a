/*
 * Holds a position and weight; Clone returns a memberwise copy.
 */
using Microsoft.Xna.Framework;

public sealed class BoneWeight
{
    public Vector3 Position;
    public float Weight;

    public BoneWeight Clone()
    {
        return MemberwiseClone() as BoneWeight;
    }
}
