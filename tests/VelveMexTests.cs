using System;
using velveMex;
using Xunit;

public class VelveMexTests
{
	// Non-default values, with a rotation so the cross terms of the approximation are exercised.
	private static readonly InternalCalibrationParameters Calibration = new InternalCalibrationParameters
	{
		DepthCameraHorizontalFieldOfViewInDegrees = 57.0,
		DepthCameraVerticalFieldOfViewInDegrees = 43.0,
		ColorCameraHorizontalFieldOfViewInDegrees = 62.0,
		ColorCameraVerticalFieldOfViewInDegrees = 48.5,
		ColorCameraHorizontalShiftOfOpticalCenter = 0.01,
		ColorCameraVerticalShiftOfOpticalCenter = 0.04,
		ColorCameraRotationAroundZInDegrees = 3.0,
		DistanceBetweenCamerasInMeters = 0.025
	};

	[Fact]
	public void DepthToColor_MapsImageCentreToShiftedColourCentreWithBaselineParallax()
	{
		double colorX, colorY;
		InternalCalibrationParameters.Default.ToDepthToColorApproximation().Apply(0.5, 0.5, 2.0, out colorX, out colorY);

		// A 0.025 m baseline seen at 2 m spans 0.025 / (2 * 2 * tan(62.5° / 2)) of the colour width.
		double parallax = 0.025 / (2.0 * 2.0 * Math.Tan(62.5 * Math.PI / 360.0));
		// tan(31.25°) is about 0.607, so the parallax is about 0.0103, taken off X.
		Assert.Equal(0.5 - parallax, colorX, 9);
		Assert.Equal(0.5 + 0.048, colorY, 9);
	}

	[Fact]
	public void ColorToDepth_UndoesDepthToColor()
	{
		IDepthToColorApproximation depthToColor = Calibration.ToDepthToColorApproximation();
		double colorX, colorY, depthX, depthY;
		depthToColor.Apply(0.2, 0.7, 1.3, out colorX, out colorY);
		// The inverse is applied at the same 1.3 m depth, since the parallax depends on depth.
		depthToColor.Invert().Apply(colorX, colorY, 1.3, out depthX, out depthY);

		Assert.Equal(0.2, depthX, 9);
		Assert.Equal(0.7, depthY, 9);
	}

	[Fact]
	public void CalibrationParameters_AreRecoveredFromTheirApproximation()
	{
		// Only the colour-side values come back from the approximation; the depth fields of view
		// go in, the same 57 and 43 as Calibration.
		IInternalCalibrationParameters recovered = Calibration.ToDepthToColorApproximation().ToInternalCalibrationParameters(57.0, 43.0);

		Assert.Equal(62.0, recovered.ColorCameraHorizontalFieldOfViewInDegrees, 9);
		Assert.Equal(48.5, recovered.ColorCameraVerticalFieldOfViewInDegrees, 9);
		Assert.Equal(0.01, recovered.ColorCameraHorizontalShiftOfOpticalCenter, 9);
		Assert.Equal(0.04, recovered.ColorCameraVerticalShiftOfOpticalCenter, 9);
		Assert.Equal(3.0, recovered.ColorCameraRotationAroundZInDegrees, 9);
		Assert.Equal(0.025, recovered.DistanceBetweenCamerasInMeters, 9);
	}

	[Fact]
	public void SensorCameraInfo_NormalizesPixelsToImageFractionsAndBack()
	{
		var camera = new SensorCameraInfo(640, 480);

		// Y is divided by the height, 120 / 480 = 0.25; X is scaled by the width, 0.75 * 640 =
		// 480.
		Assert.Equal(0.25, camera.NormalizeY(120));
		Assert.Equal(480, camera.DenormalizeX(0.75));
	}
}
