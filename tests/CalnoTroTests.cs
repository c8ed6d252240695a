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
		// The loop runs to 40 inclusive, so each side has 41 points and the corners appear twice.
		for (int i = 0; i <= 40; i++)
		{
			double t = i / 40.0;
			points.Add(new Vector2d(-2.0 + 4.0 * t, -1.0));
			points.Add(new Vector2d(-2.0 + 4.0 * t, 1.0));
			points.Add(new Vector2d(-2.0, -1.0 + 2.0 * t));
			points.Add(new Vector2d(2.0, -1.0 + 2.0 * t));
		}
		// The points are turned by rotating the unit axes and then shifted to the centre.
		Vector2d[] rotated = points.Select(p => center + p.X * Vector2d.UnitX.Rotate(angle) + p.Y * Vector2d.UnitY.Rotate(angle)).ToArray();

		Rectangulator.Rectangle2d result = Rectangulator.ApplyFor2d(rotated, null, 100, 60, 20, 5, 1.0, 0.5);

		// The angle must match to six places, but the sizes only to one.
		Assert.Equal(10.0, Math.Atan2(result.HorizontalAxis.Y, result.HorizontalAxis.X) * 180.0 / Math.PI, 6);
		Assert.Equal(2.0, result.HorizontalHalfSize, 1);
		Assert.Equal(1.0, result.VerticalHalfSize, 1);
		Assert.True((result.Center - center).Length < 0.05);
	}
}
