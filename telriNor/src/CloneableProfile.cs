/*
 * Holds a scale factor and a keyframe list; Clone gives the copy its own list holding the same
 * items.
 */
using System;
using System.Collections.Generic;

public sealed class CloneableProfile : ICloneable
{
    public float Scale = 1f;
    public List<Keyframe> Items = new List<Keyframe>();

    public CloneableProfile()
    {
    }

    public object Clone()
    {
        CloneableProfile copy = new CloneableProfile();
        copy.Scale = this.Scale;
        copy.Items.AddRange(this.Items);
        return copy;
    }
}
