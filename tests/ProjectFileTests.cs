using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;
using telriNor.Optics;
using Xunit;

public class ProjectFileTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder, removed with all
	/// its files in Dispose.
	/// </summary>
	private readonly string folder = Path.Combine(Path.GetTempPath(), "ProjectFileTests_" + Guid.NewGuid().ToString("N"));

	public ProjectFileTests()
	{
		Directory.CreateDirectory(folder);
	}

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	// A two-bone character: hips with a thigh below.
	private static Character3D MakeCharacter()
	{
		var character = new Character3D();
		// Bones are listed parent first; the loaded joints must keep that order and Thigh's parent
		// name.
		var hips = new Bone3D { Name = "Hips", DefaultOffset = new Vector3(0f, 1f, 0f) };
		var thigh = new Bone3D { Name = "Thigh", DefaultOffset = new Vector3(0.1f, -0.4f, 0f) };
		hips.AddChild(thigh);
		character.Bones.Add(hips);
		character.Bones.Add(thigh);
		character.BindPose = new Pose3D(2);
		character.BindPose.SetRotationsToIdentity();
		return character;
	}

	private static Pose3D MakePose(float t)
	{
		var pose = new Pose3D(2) { Translation = new Vector3(t, 1f + t, -2f * t) };
		pose.Rotations[0] = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.3f + t);
		pose.Rotations[1] = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -0.5f * t);
		return pose;
	}

	private static Camera MakeCamera(float x, float fov)
	{
		return new Camera { Position = new Vector3(x, 1.5f, 3f), Rotation = Quaternion.CreateFromYawPitchRoll(0.2f * x, -0.1f, 0.05f), FieldOfView = fov };
	}

	private Project MakeProject(bool trial, string extension)
	{
		var project = new Project(null) { Cameras = new List<Camera> { MakeCamera(-1f, 50f), MakeCamera(2f, 60f) } };
		project.Light = new Light { Position = new Vector3(1f, 4f, 2f), AmbientLightIntencity = 0.35f };
		project.ActorAppearance = new ActorAppearance { Gender = Gender.Female, Height = 1.62f, ShirtColor = new Microsoft.Xna.Framework.Graphics.Color(200, 30, 40), ClothingModel = ClothingModel.TShirt };
		project.IsTrialFormat = trial;
		// Resize fills three frames, and each is then replaced, so every frame and every pose kind
		// differs and a swap or mix-up fails.
		project.Resize(3, MakePose(0f));
		for (int i = 0; i < 3; i++)
		{
			project.Frames[i].pose = MakePose(0.1f * (i + 1));
			project.Frames[i].blendPose = MakePose(0.2f * (i + 1));
			project.Frames[i].targetPose = MakePose(0.3f * (i + 1));
		}
		project.VideoFilePath = Path.Combine(folder, "take.avi");
		project.ProjectPath = Path.Combine(folder, "take" + extension);
		return project;
	}

	private static void AssertSamePose(Pose3D expected, Pose3D actual, float tolerance)
	{
		Assert.True((expected.Translation - actual.Translation).Length() <= tolerance, expected + " != " + actual);
		Assert.Equal(expected.Rotations.Length, actual.Rotations.Length);
		for (int i = 0; i < expected.Rotations.Length; i++)
			Assert.True(SplineSmoother.GetShortestAngleBetween(expected.Rotations[i], actual.Rotations[i]) <= tolerance, expected + " != " + actual);
	}

	private static void AssertSameCameras(List<Camera> expected, List<Camera> actual)
	{
		Assert.Equal(expected.Count, actual.Count);
		for (int i = 0; i < expected.Count; i++)
		{
			Assert.True((expected[i].Position - actual[i].Position).Length() < 1e-4f);
			Assert.True(SplineSmoother.GetShortestAngleBetween(expected[i].Rotation, actual[i].Rotation) < 1e-4f);
			Assert.Equal(expected[i].FieldOfView, actual[i].FieldOfView, 4);
		}
	}

	private static void AssertSameLight(Light expected, Light actual)
	{
		// Light position must match exactly; cameras are compared within 1e-4.
		Assert.Equal(expected.Position, actual.Position);
		Assert.Equal(expected.AmbientLightIntencity, actual.AmbientLightIntencity, 5);
	}

	[Fact]
	public void FullProject_SavedAndLoaded_KeepsFramesPosesCamerasLightAndActor()
	{
		Project project = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		project.Save(MakeCharacter());

		Project loaded = Project.Load(project.ProjectPath, null);

		Assert.False(loaded.IsTrialFormat);
		Assert.Equal(Path.Combine(folder, "take.avi"), loaded.VideoFilePath);
		Assert.Equal(3, loaded.FramesCount);
		for (int i = 0; i < 3; i++)
		{
			// Zero tolerance: the full format must give back the poses exactly.
			AssertSamePose(project.Frames[i].pose, loaded.Frames[i].pose, 0f);
			AssertSamePose(project.Frames[i].blendPose, loaded.Frames[i].blendPose, 0f);
			AssertSamePose(project.Frames[i].targetPose, loaded.Frames[i].targetPose, 0f);
		}
		AssertSameCameras(project.Cameras, loaded.Cameras);
		AssertSameLight(project.Light, loaded.Light);
		ActorAppearance appearance = loaded.ActorAppearance;
		Assert.Equal((Gender.Female, 1.62f, project.ActorAppearance.ShirtColor, ClothingModel.TShirt), (appearance.Gender, appearance.Height, appearance.ShirtColor, appearance.ClothingModel));
		Assert.Equal(new[] { "Hips", "Thigh" }, loaded.Characters[0].Joints.Select(j => j.Name));
		Assert.Equal("Hips", loaded.Characters[0].Joints[1].ParentName);
	}

	[Fact]
	public void TrialProject_IsStoredScrambledAndLoadsBackUnscrambled()
	{
		Project project = MakeProject(true, Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION);
		// Copies taken before Save, to check that the frames in memory come back after it, within
		// 2e-3.
		Pose3D[] poses = project.Frames.Select(f => f.pose.Clone()).ToArray();
		project.Save(MakeCharacter());

		// The project in memory is unscrambled again after the save.
		for (int i = 0; i < 3; i++)
			AssertSamePose(poses[i], project.Frames[i].pose, 2e-3f);

		// The file itself holds the frames scrambled.
		Project stored;
		// ProjectSerializer.LoadProject reads the stream as stored, without the unscrambling
		// Project.Load applies.
		using (var stream = File.OpenRead(project.ProjectPath))
			stored = ProjectSerializer.LoadProject(stream, out long _);
		// poses[2] sits at (0.3, 1.3, -0.6); the stored frame 0 must be more than 1 unit from it.
		Assert.True((stored.Frames[0].pose.Translation - poses[2].Translation).Length() > 1f);

		Project loaded = Project.Load(project.ProjectPath, null);
		Assert.True(loaded.IsTrialFormat);
		Assert.Equal(Path.Combine(folder, "take.avi"), loaded.VideoFilePath);
		for (int i = 0; i < 3; i++)
			AssertSamePose(poses[i], loaded.Frames[i].pose, 2e-3f);
	}

	[Fact]
	public void Load_RefusesFileWhoseKindDisagreesWithExtension()
	{
		// Each file's content disagrees with its extension: full data under the trial extension,
		// trial data under a name ending in the full extension.
		Project full = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION);
		full.Save(MakeCharacter());
		Project trial = MakeProject(true, ".trial" + Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		trial.Save(MakeCharacter());

		Assert.Throws<FormatException>(() => Project.Load(full.ProjectPath, null));
		Assert.Throws<FormatException>(() => Project.Load(trial.ProjectPath, null));
	}

	[Fact]
	public void Load_RefusesForeignAndTruncatedFiles()
	{
		Project project = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		project.Save(MakeCharacter());
		byte[] bytes = File.ReadAllBytes(project.ProjectPath);

		string truncated = Path.Combine(folder, "truncated" + Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		File.WriteAllBytes(truncated, bytes.Take(bytes.Length - 20).ToArray());
		string foreign = Path.Combine(folder, "foreign" + Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		File.WriteAllText(foreign, "not a project file");

		// A cut file and a file of another kind must fail with different exception types.
		Assert.Throws<EndOfStreamException>(() => Project.Load(truncated, null));
		Assert.Throws<NotSupportedException>(() => Project.Load(foreign, null));
	}

	[Fact]
	public void CamerasAndLight_SavedAsXmlAndLoadedBack()
	{
		Project project = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		string path = Path.Combine(folder, "scene.xml");
		project.SaveCamerasAndLightAsXml(path, false);

		Project other = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		// Default cameras and light, so only values read from the file can pass the comparison.
		other.Cameras = new List<Camera> { new Camera(), new Camera() };
		other.Light = new Light();
		other.LoadCamerasAndLightFromXML(path);

		AssertSameCameras(project.Cameras, other.Cameras);
		AssertSameLight(project.Light, other.Light);
	}

	[Fact]
	public void CamerasAndLight_SavedAsSceneFileAndLoadedBack_OnlyIntoSameCameraCount()
	{
		Project project = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		string path = Path.Combine(folder, "scene.MoCapScene");
		project.SaveCamerasAndLight(path);

		Project other = MakeProject(false, Project.PROJECT_FILE_EXT_FOR_FULL_VERSION);
		other.Cameras = new List<Camera> { new Camera(), new Camera() };
		other.Light = new Light();
		other.LoadCamerasAndLight(path);
		AssertSameCameras(project.Cameras, other.Cameras);
		AssertSameLight(project.Light, other.Light);

		other.Cameras = new List<Camera> { new Camera() };
		// Assert.Throws wants exactly Exception here, not a subclass: a file of two cameras loaded
		// into one camera.
		Assert.Throws<Exception>(() => other.LoadCamerasAndLight(path));
	}
}
