/// <summary>
/// On each step whose random fraction is below endCondition, and always on the last step, moves one
/// value toward its target by speed times the gap plus the difference between the two delta rows.
/// </summary>
public sealed class StochasticSmoother : SurfaceGenerator
{
	public override void Generate(double speed, double endCondition, int steps, double[] values, double[] targets, double[][] deltas)
	{
		ResetSamples(steps);

		while (stepIndex++ < steps)
		{
			if (source.NextFraction() < endCondition || stepIndex == steps)
			{
				values[coordinateIndex] += speed * (targets[coordinateIndex] - values[coordinateIndex] + (deltas[0][coordinateIndex] - deltas[1][coordinateIndex]));
			}
			// coordinateIndex wraps modulo steps, so the indices cycle through the arrays.
			coordinateIndex = (coordinateIndex + 1) % steps;
		}
	}
}
