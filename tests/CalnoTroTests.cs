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
	public void ConnectedAreas2d_JoinsIncludedNeighboursOnlyWhenConnected()
	{
		// As PlanarRegionDetector labels a depth image: a 6 x 3 grid whose column 2 is left out (unreliable
		// depth) and whose top row does not connect to the rows below (normals too far apart).
		var areas = new ConnectedAreas2d(6, 3);
		areas.CalculateFor((a, b) => (a.Y == 0) == (b.Y == 0), p => p.X != 2);

		Assert.Equal(new[] { 2, 3, 4, 6 }, areas.Areas.Select(a => a.Size).OrderBy(s => s));
		ConnectedAreas2d.Area leftBelow = areas.Areas.Single(a => a.Size == 4);
		Assert.All(areas.GetAreaPoints(leftBelow), p => Assert.True(p.X < 2 && p.Y > 0));
		Assert.Equal(4, areas.GetAreaPoints(leftBelow).Distinct().Count());
	}

	[Fact]
	public void LeastSquareRoot_FitsPlaneSlopesToFirstCountPoints()
	{
		// Points off the plane z = 2x - 3y + 1 by +-0.5, with offsets that cancel in the least-squares
		// sense, so that plane is the fit. The last point lies past count and must be ignored, as
		// NormalField.ComputeNormals reuses one window array for every pixel.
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
		// NormalField marks a pixel with too few samples by a zero normal, which PlanarRegionDetector's
		// "angle < 11 degrees" must then never find similar.
		Assert.Equal(45.0, new Vector3d(2, 0, 0).AngleInDegrees(new Vector3d(1, 1, 0)), 9);
		Assert.True(double.IsNaN(Vector3d.Zero.AngleInDegrees(new Vector3d(0, 0, 1))));
	}
}
