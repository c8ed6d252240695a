using System;
using System.Collections.Generic;
using System.Linq;
using calnoTro;
using Xunit;

public class CalnoTroTests
{
	[Fact]
	public void Rectangulator_FitsRotatedRectangleOutline()
	{
		// Outline of a 4 x 2 rectangle turned by 10 degrees around (0.3, -0.2).
		double angle = 10.0 * Math.PI / 180.0;
		var center = new Vector2d(0.3, -0.2);
		var points = new List<Vector2d>();
		for (int i = 0; i <= 40; i++)
		{
			double t = i / 40.0;
			points.Add(new Vector2d(-2.0 + 4.0 * t, -1.0));
			points.Add(new Vector2d(-2.0 + 4.0 * t, 1.0));
			points.Add(new Vector2d(-2.0, -1.0 + 2.0 * t));
			points.Add(new Vector2d(2.0, -1.0 + 2.0 * t));
		}
		Vector2d[] rotated = points.Select(p => center + p.X * Vector2d.UnitX.Rotate(angle) + p.Y * Vector2d.UnitY.Rotate(angle)).ToArray();

		Rectangulator.Rectangle2d result = Rectangulator.ApplyFor2d(rotated, null, 100, 60, 20, 5, 1.0, 0.5);

		Assert.Equal(10.0, Math.Atan2(result.HorizontalAxis.Y, result.HorizontalAxis.X) * 180.0 / Math.PI, 6);
		Assert.Equal(2.0, result.HorizontalHalfSize, 1);
		Assert.Equal(1.0, result.VerticalHalfSize, 1);
		Assert.True((result.Center - center).Length < 0.05);
	}

	[Fact]
	public void StatisticalValueAccumulator_SummarisesMeasurements()
	{
		var accumulator = new StatisticalValueAccumulator();
		foreach (double value in new[] { 2.0, 4.0, 4.0, 4.0, 5.0, 5.0, 7.0, 9.0 })
			accumulator.AddMeasurement(value);

		Assert.Equal(new StatisticalValue(5.0, 2.0, 2.0, 9.0), accumulator.CurrentValue);
	}

	[Fact]
	public void StatisticalValueAccumulator_ResetForgetsEarlierExtremes()
	{
		var accumulator = new StatisticalValueAccumulator();
		accumulator.AddMeasurement(-10.0);
		accumulator.AddMeasurement(10.0);
		accumulator.Reset();
		accumulator.AddMeasurement(1.0);

		Assert.Equal(new StatisticalValue(1.0, 0.0, 1.0, 1.0), accumulator.CurrentValue);
	}

	[Fact]
	public void StatisticalValue_ComparesOnlyWhenAverageMinAndMaxAllDo()
	{
		var value = new StatisticalValue(5.0, 2.0, 2.0, 9.0);

		Assert.True(value > 1.0);
		Assert.False(value > 3.0);
		Assert.True(value <= 9.0);
	}

	[Fact]
	public void SmoothVelocityCalculator_TakesFirstSlopeThenBlendsWithBeta()
	{
		var calculator = new SmoothVelocityCalculator(0.5, 1);
		calculator.RegisterValue(0.0, 0.0);
		calculator.RegisterValue(3.0, 1.0);
		Assert.Equal(3.0, calculator.SmoothVelocity);

		calculator.RegisterValue(4.0, 2.0);
		Assert.Equal(2.0, calculator.SmoothVelocity);
	}

	[Fact]
	public void SmoothVelocityCalculator_ResetStartsOverFromExpectedValue()
	{
		var calculator = new SmoothVelocityCalculator(0.5, 1);
		calculator.RegisterValue(0.0, 0.0);
		calculator.RegisterValue(3.0, 1.0);
		calculator.Reset(5.0);
		Assert.Equal(5.0, calculator.SmoothVelocity);

		calculator.RegisterValue(10.0, 0.0);
		calculator.RegisterValue(12.0, 1.0);
		Assert.Equal(2.0, calculator.SmoothVelocity);
	}

	[Fact]
	public void ConnectedAreas2d_ExcludedColumnSeparatesTwoBlobs()
	{
		// 6 x 3 grid with column 2 excluded: a 2-column blob on the left and a 3-column one on the right.
		var areas = new ConnectedAreas2d(6, 3);
		areas.CalculateFor((a, b) => true, p => p.X != 2);

		Assert.Equal(new[] { 6, 9 }, areas.Areas.Select(a => a.Size).OrderBy(s => s));
		ConnectedAreas2d.Area left = areas.Areas.Single(a => a.Size == 6);
		Assert.All(areas.GetAreaPoints(left), p => Assert.True(p.X < 2));
		Assert.Equal(6, areas.GetAreaPoints(left).Distinct().Count());
	}

	[Fact]
	public void ConnectedAreas2d_NeighboursJoinOnlyWhenConnected()
	{
		// Like the caller's normal-similarity test: cells connect only within the same label.
		var areas = new ConnectedAreas2d(4, 4);
		areas.CalculateFor((a, b) => (a.Y == 0) == (b.Y == 0), p => true);

		Assert.Equal(new[] { 4, 12 }, areas.Areas.Select(a => a.Size).OrderBy(s => s));
	}

	[Fact]
	public void LeastSquareRoot_FitsPlaneSlopesToFirstCountPoints()
	{
		// Points off the plane z = 2x - 3y + 1 by +-0.5, with offsets that cancel in the least-squares
		// sense, so that plane is the fit. The last point lies past count and must be ignored.
		var points = new[]
		{
			new Vector3d(0, 0, 1.5), new Vector3d(1, 0, 2.5), new Vector3d(0, 1, -2.5), new Vector3d(1, 1, 0.5),
			new Vector3d(2, 1, 2), new Vector3d(5, -3, 100)
		};

		LeastSquareRoot.Regression3dZ fit = LeastSquareRoot.ApplyFor3dZ(points, null, 5);

		Assert.Equal(2.0, fit.CoeffX, 12);
		Assert.Equal(-3.0, fit.CoeffY, 12);
	}

	[Fact]
	public void Vector3d_AngleInDegreesIsUndefinedForZeroNormal()
	{
		Assert.Equal(45.0, new Vector3d(2, 0, 0).AngleInDegrees(new Vector3d(1, 1, 0)), 9);
		Assert.True(double.IsNaN(Vector3d.Zero.AngleInDegrees(new Vector3d(0, 0, 1))));
	}
}
