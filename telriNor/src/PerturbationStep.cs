/*
 * Builds a differential-evolution trial vector: walking the coordinates cyclically, a coordinate
 * takes donor0 + weight*(donor1 - donor2) when the source's next fraction falls below
 * crossoverRate.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PerturbationStep : SurfaceGenerator
{
	 override public void Generate(double weight, double crossoverRate, int dimension, double[] trial, double[] current, double[][] donors)
	{
		ResetSamples(dimension);
		while (stepIndex++ < dimension)
		{
			// The last iteration always takes the mutant value, whatever the draw.
			if (source.NextFraction() < crossoverRate || stepIndex == dimension)
			{
				trial[coordinateIndex] = donors[0][coordinateIndex] + weight * (donors[1][coordinateIndex] - donors[2][coordinateIndex]);
			}
			coordinateIndex = (coordinateIndex + 1) % dimension;
		}
	}
}
