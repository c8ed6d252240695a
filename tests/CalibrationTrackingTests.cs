using System;
using System.Linq;
using System.Collections.Generic;
using telriNor.MotionCapture;
using telriNor.Optics;
using Vector3d = calnoTro.Vector3d;
using Microsoft.Xna.Framework;
using Xunit;

public class CalibrationTrackingTests
{
	[Fact]
	public void TrajectoryFilters_BringJitteredJointTrackCloserToCleanOne()
	{
		// A joint swinging about a tilted axis and a hip drifting sideways, 30 frames, with jitter.
		var random = new Random(7);
		Vector3 axis = Vector3.Normalize(new Vector3(0.3f, 1f, 0.2f));
		Quaternion[] clean = Enumerable.Range(0, 30).Select(k => Quaternion.CreateFromAxisAngle(axis, 0.5f * (float)Math.Sin(0.2 * k))).ToArray();
		Vector3[] cleanPath = Enumerable.Range(0, 30).Select(k => new Vector3(0.05f * k, 1f, 0.3f * (float)Math.Sin(0.15 * k))).ToArray();
		Quaternion[] jittered = clean.Select(q => Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.08f * (float)(random.NextDouble() - 0.5)) * q).ToArray();
		Vector3[] jitteredPath = cleanPath.Select(p => p + 0.04f * new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, 0f)).ToArray();

		// The smoothing filter keeps about half of white jitter, the blur about four fifths.
		foreach ((SplineSmoother filter, float kept) in new (SplineSmoother, float)[] { (new CatmullRomInterpolator(), 0.6f), (new FivePointSmoother(1f), 0.85f) })
		{
			// As MocapContext.FilterRotations and FilterTorsoTranslation run a filter over a track.
			Quaternion[] rotations = SplineSmoother.TrimRotations(filter.SmoothRotations(SplineSmoother.ExtendRotations(jittered.ToArray(), 2)), 2);
			Vector3[] path = SplineSmoother.TrimPositions(filter.SmoothPositions(SplineSmoother.ExtendPositions(jitteredPath, 2)), 2);

			Assert.True(RotationError(clean, rotations) < kept * RotationError(clean, jittered), filter.GetType().Name);
			Assert.True(PathError(cleanPath, path) < kept * PathError(cleanPath, jitteredPath), filter.GetType().Name);
		}
	}

	private static float RotationError(Quaternion[] clean, Quaternion[] track)
	{
		return clean.Zip(track, SplineSmoother.GetShortestAngleBetween).Sum();
	}

	private static float PathError(Vector3[] clean, Vector3[] path)
	{
		return clean.Zip(path, (a, b) => (a - b).Length()).Sum();
	}

	[Fact]
	public void PlanarRegionDetector_FindsTurnedBoardInDepthImage()
	{
		// A 0.6 m square board 1.5 m in front of a depth camera, turned 25 degrees about the
		// vertical, in front of a wall 3 m away recorded beforehand as the background.
		var image = new DepthMap(320, 240, 57.0, 45.0);
		for (int i = 0; i < image.Depths.Length; i++)
			image.Depths[i] = -3000;
		image.SnapshotDepths();
		double angle = 25.0 * Math.PI / 180.0;
		var center = new Vector3d(0.1, 0.05, -1.5);
		var normal = new Vector3d(Math.Sin(angle), 0.0, Math.Cos(angle));
		var axisU = new Vector3d(Math.Cos(angle), 0.0, -Math.Sin(angle));
		for (int y = 0; y < image.Height; y++)
		{
			for (int x = 0; x < image.Width; x++)
			{
				Vector3d ray = image.GetRay(x, y);
				Vector3d point = ray * ((center | normal) / (ray | normal));
				Vector3d offset = point - center;
				if (Math.Abs(offset | axisU) <= 0.3 && Math.Abs(offset.Y) <= 0.3)
					image.Depths[x + y * image.Width] = (short)Math.Round(point.Z * 1000.0);
			}
		}

		var detector = new PlanarRegionDetector(image);
		detector.Detect();

		PlanarRegionDetector.PlanarRegion board = Assert.Single(detector.GetRegions());
		Vector3d shift = board.origin - center;
		Assert.True(Math.Sqrt(shift | shift) < 0.02, board.origin.X + " " + board.origin.Y + " " + board.origin.Z);
		Assert.True(Math.Abs(board.normal | normal) > 0.999, board.normal.X + " " + board.normal.Y + " " + board.normal.Z);
		Assert.Equal(0.3, board.halfSizeU, 1);
		Assert.Equal(0.3, board.halfSizeV, 1);
	}

	[Fact]
	public void GroundCalibration_TakesActiveLockedMarkersAndMovesCamerasFromTheirFirstPlace()
	{
		// GroundPlaneCalibrator itself queues its fit on a WPF Dispatcher; this is what it rests on.
		var project = new Project(null) { Cameras = new List<Camera> { new Camera { Position = new Vector3(1f, 2f, 3f) } } };
		project.CalibrationFrames = new[]
		{
			new CalibrationFrame { Position = new Vector3(1f, 0f, 0f), IsActive = true, IsLocked = true },
			new CalibrationFrame { Position = new Vector3(2f, 0f, 0f), IsActive = true },
			new CalibrationFrame { Position = new Vector3(3f, 0f, 0f), IsLocked = true },
			new CalibrationFrame { Position = new Vector3(4f, 0f, 0f), IsActive = true, IsLocked = true }
		};
		Assert.Equal(new[] { new Vector3(1f, 0f, 0f), new Vector3(4f, 0f, 0f) }, GroundPlaneCalibrator.CollectGroundPoints(project));

		Quaternion tilt = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
		project.CalibrationHeader.CameraSystemGroundRotation = tilt;
		project.CalibrationHeader.CameraSystemGroundTranslation = 0.5f;
		project.CalibrationHeader.CameraSystemScale = 2f;
		project.ApplyCameraSystemTransform();
		project.ApplyCameraSystemTransform();

		// Applied twice, the transform still starts from the cameras' first place.
		Vector3 expected = (Vector3.Transform(new Vector3(1f, 2f, 3f), tilt) + new Vector3(0f, 0.5f, 0f)) * 2f;
		Assert.True((project.Cameras[0].Position - expected).Length() < 1e-5f, project.Cameras[0].Position.ToString());
		Assert.True(SplineSmoother.GetShortestAngleBetween(tilt, project.Cameras[0].Rotation) < 1e-5f);
	}
}
