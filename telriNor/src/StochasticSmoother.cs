public sealed class StochasticSmoother : SurfaceGenerator
{
	public override void Generate(double speed, double endCondition, int steps, double[] values, double[] targets, double[][] deltas)
	{
		ResetSamples(steps);

		while (sampleIndex++ < steps)
		{
			// Each step is applied with probability endCondition. The last step is always applied.
			if (source.NextFraction() < endCondition || sampleIndex == steps)
			{
				values[sampleCount] += speed * (targets[sampleCount] - values[sampleCount] + (deltas[0][sampleCount] - deltas[1][sampleCount]));
			}
			// sampleCount wraps modulo steps, so the indices cycle through the arrays.
			sampleCount = (sampleCount + 1) % steps;
		}
	}
}
