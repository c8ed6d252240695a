using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class FivePointSmoother : SplineSmoother {
    private readonly float recDelta;

    public FivePointSmoother(float frequency) {
        this.recDelta = frequency;
    }

    protected override Quaternion SmoothRotationAt(int i, Quaternion rotation, Vector3[] values) {
        // Weights 1,-3,3,-1 sum to 0, so constant input yields a zero vector. Reads values from
        // i-2 to i+1.
        return rotation * SplineSmoother.ToQuaternion(recDelta/24f*(values[i-2] - 3f*values[i-1] + 3f*values[i] - values[i+1]));
    }

    protected override Vector3 SmoothPositionAt(int i, Vector3[] values) {
        // Weights -1,4,18,4,-1 sum to 24, so a constant input v gives recDelta * v. Needs values
        // from i-2 to i+2.
        var p = -1f*values[i-2] + 4f*values[i-1] + 18f*values[i] + 4f*values[i+1] - 1f*values[i+2];
        p *= recDelta/24f;
        return p;
    }
}
