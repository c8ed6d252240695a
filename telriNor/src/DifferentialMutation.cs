using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.CharacterAnimation;
using telriNor.Skinning;

public sealed class DifferentialMutation : SurfaceGenerator
{
    public override void Generate(double scaleFactor, double crossoverRate, int dimension, double[] trial, double[] current, double[][] candidates)
    {
        ResetSamples(dimension);
        while (stepIndex++ < dimension)
        {
            // The final pass always takes a mutated value, so at least one coordinate changes. The
            // others change with probability crossoverRate.
            if (source.NextFraction() < crossoverRate || stepIndex == dimension)
            {
                // This uses candidate 0 plus two scaled differences. For example, 1 + 0.5 * (3 + 2
                // - 1 - 2) = 2.
                trial[coordinateIndex] = candidates[0][coordinateIndex] + scaleFactor * (candidates[1][coordinateIndex] + candidates[2][coordinateIndex] - candidates[3][coordinateIndex] - candidates[4][coordinateIndex]);
            }
            // The modulo wraps the coordinate back to 0 after the last one.
            coordinateIndex = (coordinateIndex + 1) % dimension;
        }
    }
}
