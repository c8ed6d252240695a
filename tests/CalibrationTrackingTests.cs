using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using telriNor.MotionCapture;
using telriNor.Optics;
using Vector3d = calnoTro.Vector3d;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SceneServiceContainer = telriNor.SceneGraph.SceneServiceContainer;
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

	[Fact]
	public void PlaneFitProblem_FitsTheTiltedPlaneThePointsLieOn()
	{
		// Points on a tilted plane, 2 m from the origin along its normal; the fit starts from a plane off in both.
		Vector3 normal = Vector3.Normalize(new Vector3(0.3f, 1f, 0.2f));
		Vector3 u = Vector3.Normalize(Vector3.Cross(normal, Vector3.UnitX)), v = Vector3.Cross(normal, u);
		var points = new List<Vector3>();
		for (int i = -2; i <= 2; i++)
			for (int j = -2; j <= 2; j++)
				points.Add(normal * 2f + u * i + v * j);
		Plane fitted = PlaneFitProblem.FitPlane(points, new Plane(Vector3.Normalize(normal + new Vector3(0.1f, 0f, 0f)), -1.8f), 0.5f);
		Assert.True(Vector3.Dot(fitted.Normal, normal) > 0.999f, fitted.ToString());
		Assert.Equal(-2f, fitted.D, 2);
	}

	// Stands in for the AnimationEditor control, which serves its device to Scene.Init.
	sealed class DeviceService : IGraphicsDeviceService
	{
		public GraphicsDevice GraphicsDevice { get; set; }
	}

	[Fact]
	public void CameraCalibration_FirstStageOverTwoImages_MovesOnlyTheLastImagesPose()
	{
		var services = new SceneServiceContainer();
		services.AddService(typeof(IGraphicsDeviceService), new DeviceService { GraphicsDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, DeviceType.Hardware, IntPtr.Zero, new PresentationParameters { BackBufferWidth = 640, BackBufferHeight = 480, EnableAutoDepthStencil = true, AutoDepthStencilFormat = DepthFormat.Depth24Stencil8 }) });
		var scene = new CalibrationScene(services);
		// Two photos of the pattern, 64x48 (a bitmap header is all the texture reads here).
		string photo = Path.Combine(Path.GetTempPath(), "CalibrationTrackingTests_" + Guid.NewGuid().ToString("N") + ".bmp");
		var bitmap = new byte[54];
		(bitmap[0], bitmap[1]) = ((byte)'B', (byte)'M');
		BitConverter.GetBytes(64).CopyTo(bitmap, 18);
		BitConverter.GetBytes(48).CopyTo(bitmap, 22);
		File.WriteAllBytes(photo, bitmap);
		scene.AddImage(photo);
		scene.AddImage(photo);
		File.Delete(photo);

		// As CalibrationViewModel sets up and runs its first stage, whose Step1 queues itself on a WPF Dispatcher.
		CalibrationRefiner.EnablePrincipalPoint = CalibrationRefiner.EnableSkew = CalibrationRefiner.EnableRadialDistortion = CalibrationRefiner.EnableK2 = true;
		var objective = new CalibrationObjective(scene) { MaxEvaluations = 3 };
		var solver = new DifferentialEvolutionSolver(objective, new DifferentialEvolutionOperator()) { range = 1d, populationSize = objective.GetSampleCount(), crossoverRate = 0.8, mutationFactor = 0.9 };
		do
		{
			solver.Solve();
			objective.ApplyLatestPose();
		}
		while (!objective.IsMaximizing());

		// The fitted vector holds the intrinsics, then the pose of the last image only.
		double[] best = objective.GetParameters();
		Assert.Equal(CalibrationRefiner.PoseParameters.IntrinsicCount + 6, best.Length);
		CalibrationRefiner.PoseParameters fitted = CalibrationRefiner.PoseParameters.FromVector(best);
		Assert.Equal(fitted.TranslationDelta, scene.Positions[1]);
		Assert.Equal(fitted.RotationDelta, scene.Rotations[1]);
		Assert.NotEqual(Vector3.Zero, scene.Positions[1]);
		Assert.Equal(75f + fitted.FieldOfViewDelta, scene.DefaultCamera.FieldOfView);
		Assert.Equal(Vector3.Zero, scene.Positions[0]);
		Assert.Equal(Quaternion.Identity, scene.Rotations[0]);
	}

	[Fact]
	public void CameraCalibrationSolver_MarksSampledFramesDirtyAndLeavesIsActive()
	{
		// Two cameras that see a wand marker in twelve frames.
		var cameras = new List<Camera> { new Camera { Position = new Vector3(0f, 1.5f, 4f) }, new Camera { Position = new Vector3(3f, 1.5f, 3f) } };
		cameras.ForEach(c => c.Target = new Vector3(0f, 1f, 0f));
		var project = new Project(null) { Cameras = cameras };
		project.Resize(12, new telriNor.CharacterAnimation.Pose3D(1));
		project.RegionOfInterest.SetEndFrame(project.MaxFrameIndex);
		var random = new Random(3);
		project.CalibrationFrames = Enumerable.Range(0, 12).Select(f => new Vector3((float)random.NextDouble() - 0.5f, 0.5f + (float)random.NextDouble(), (float)random.NextDouble() - 0.5f))
			.Select(p => new CalibrationFrame { Points = cameras.Select(c => new Vector2(c.Project(p).X, c.Project(p).Y)).ToArray(), IsActive = true }).ToArray();

		// One attempt as CameraCalibrationTask.ProcessCalibration runs it. The error model gives
		// each frame its IsActive verdict; marking the sampled frames must leave it.
		var solver = new CameraCalibrationSolver(project, new[] { 0, 1 }, 2, 0.01f);
		solver.RestoreCameras();
		solver.PrepareErrorModel();
		bool[] verdicts = project.CalibrationFrames.Select(f => f.IsActive).ToArray();
		solver.ClearCalibrationFlags();

		Assert.Equal(8, project.CalibrationFrames.Count(f => f.Dirty));
		Assert.Equal(verdicts, project.CalibrationFrames.Select(f => f.IsActive));
	}
}
