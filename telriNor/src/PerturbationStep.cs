using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PerturbationStep : SurfaceGenerator
{
	 override public void Generate(double weight, double crossoverRate, int dimension, double[] trial, double[] current, double[][] donors)
	{
		int next;

		ResetSamples(dimension);
		// Binomial crossover: each coordinate takes donor0 + weight*(donor1 - donor2) with
		// probability crossoverRate. The final pass always does, so at least one coordinate
		// changes. The index wraps modulo dimension.
		while (sampleIndex++ < dimension)
		{
			if (source.NextFraction() < crossoverRate || sampleIndex == dimension)
			{
				trial[coordinateIndex] = donors[0][coordinateIndex] + weight * (donors[1][coordinateIndex] - donors[2][coordinateIndex]);
			}
			next = coordinateIndex + 1;
			coordinateIndex = next % dimension;
		}
	}
}
