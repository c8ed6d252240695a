using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using Camera = telriNor.Optics.Camera;
using Xunit;

public class SceneTests
{
	// Stands in for the AnimationEditor control, which serves its device to Scene.Init.
	sealed class DeviceService : IGraphicsDeviceService
	{
		public GraphicsDevice GraphicsDevice { get; set; }
	}

	// The device and services as XnaFormsControl.CreateXNAGraphicsDevice and AnimationEditor.CreateHandle make them.
	static SceneServiceContainer CreateServices()
	{
		var parameters = new PresentationParameters { BackBufferWidth = 640, BackBufferHeight = 480, EnableAutoDepthStencil = true, AutoDepthStencilFormat = DepthFormat.Depth24Stencil8 };
		var services = new SceneServiceContainer();
		services.AddService(typeof(IGraphicsDeviceService), new DeviceService { GraphicsDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, DeviceType.Hardware, IntPtr.Zero, parameters) });
		return services;
	}

	// Each bone the child of the one before, in the bind pose.
	static Character3D CreateChain(params (string Name, Vector3 Offset)[] bones)
	{
		var character = new Character3D();
		Bone3D parent = null;
		foreach (var (name, offset) in bones)
		{
			var bone = new Bone3D { Name = name, Index = character.Bones.Count, Character = character, DefaultOffset = offset };
			parent?.AddChild(bone);
			character.Bones.Add(bone);
			parent = bone;
		}
		character.Root = character.Bones[0];
		character.BindPose = new Pose3D(bones.Length);
		character.BindPose.SetRotationsToIdentity();
		character.CurrentPose = character.BindPose.Clone();
		return character;
	}

	static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
	{
		Assert.True((expected - actual).Length() < tolerance, expected + " != " + actual);
	}

	[Fact]
	public void CameraPanControl_TurnsTheCameraInPlace()
	{
		// Set up as AnimationEditor.CreateHandle does: the default camera at (0, 1.5, 3.5) looks at (0, 1, 0).
		var scene = new CharacterModel();
		scene.Init(CreateServices());
		var camera = scene.DefaultCamera;

		// CameraPanControl, 50 px down and 50 px right: altitude +5, azimuth -5, the camera stays put.
		Vector3 position = camera.Position, direction = camera.Direction;
		camera.Altitude += 5;
		camera.Azimuth -= 5;
		AssertNear(position, camera.Position);
		Assert.Equal(Math.Asin(direction.Y) + MathHelper.ToRadians(5), Math.Asin(camera.Direction.Y), 4);
		Assert.Equal(Math.Atan2(direction.X, -direction.Z) - MathHelper.ToRadians(5), Math.Atan2(camera.Direction.X, -camera.Direction.Z), 4);
		AssertNear(new Vector3(0, 0, -1), Vector3.Transform(position + camera.Direction, camera.View));
	}

	[Fact]
	public void ZCorrect_TurnsSelectedBoneTowardDraggedEndWithinPlaneThroughCamera()
	{
		// Hips > Thigh > Shin, the thigh twisted and turned 45 degrees into the screen for a camera at (0, 1, 5).
		var character = CreateChain(("Hips", Vector3.Zero), ("Thigh", new Vector3(0.1f, 0, 0)), ("Shin", new Vector3(0.5f, 0, 0)));
		var pose = character.CurrentPose;
		pose.Translation = new Vector3(0, 1, 0);
		pose.Rotations[0] = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.ToRadians(20));
		pose.Rotations[1] = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.ToRadians(25)) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.ToRadians(30));
		character.Selection = character.Bones[1];
		Matrix[] before = character.ToAbsolutePose(character.CurrentPose);
		Vector3 thigh = before[1].Translation, bone = before[2].Translation - thigh;

		// As ZCorrectTool drags the shin joint: the up part of the drag leaves the plane of bone and camera ray and is dropped.
		character.ZCorrect(new Vector3(0, 1, 5), new Vector3(0.2f, 0.1f, 0));

		Matrix[] after = character.ToAbsolutePose(character.CurrentPose);
		AssertNear(thigh, after[1].Translation);
		AssertNear(thigh + bone.Length() * Vector3.Normalize(bone + new Vector3(0.2f, 0, 0)), after[2].Translation);
	}

	[Fact]
	public void LimbSet_PutsDraggedLimbEndOnTargetOrStretchesItTowardOne()
	{
		var character = CreateChain(("Hips", Vector3.Zero), ("Thigh", new Vector3(0.1f, 0, 0)), ("Shin", new Vector3(0.5f, 0, 0)), ("Foot", new Vector3(0.5f, 0, 0)));
		// The knee bends toward the shin's limit direction, which must leave its bind direction.
		character.Bones[2].Limit.Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2);
		var leg = new Limb3D(character.Bones[1]);
		Vector3 hip = character.ToAbsolutePose(character.CurrentPose)[1].Translation;

		// As IKMoveTool drags the foot: Set from the absolute pose, then Clamp.
		foreach (var (target, reached) in new[] { (hip + new Vector3(0.5f, -0.5f, 0.2f), hip + new Vector3(0.5f, -0.5f, 0.2f)), (hip + new Vector3(0, -2, 0), hip + new Vector3(0, -1, 0)) })
		{
			leg.Set(target, 0, character.CurrentPose, character.ToAbsolutePose(character.CurrentPose));
			leg.Clamp(character.CurrentPose);
			Matrix[] pose = character.ToAbsolutePose(character.CurrentPose);
			AssertNear(hip, pose[1].Translation);
			AssertNear(reached, pose[3].Translation);
		}
	}

	[Fact]
	public void LeafBoneFreeLimit_KeepsTheRotationTheToolsClampThroughIt()
	{
		// Character3D gives end bones a FreeJointLimit; RotateTool and ZCorrect clamp the selection through it.
		var character = CreateChain(("Hips", Vector3.Zero), ("HeadEnd", new Vector3(0, 0.2f, 0)));
		var limit = new FreeJointLimit(character.Bones[1].Limit);
		Quaternion turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.4f);
		Assert.Equal(turn, limit.Clamp(turn));
		Assert.Equal(0.0, limit.GetCostOfRotation(turn));
	}

	[Fact]
	public void CameraCopyTo_CarriesTheFieldOfViewInBothDirections()
	{
		// As the projectors copy the scene's cameras into their own before drawing.
		var source = new Camera { FieldOfView = 75f, ResolutionWidth = 640, ResolutionHeight = 480 };
		var target = new Camera { FieldOfView = 40f, ResolutionWidth = 320, ResolutionHeight = 320 };
		source.CopyTo(target);
		Assert.Equal(source.VerticalFieldOfViewInDegrees, target.VerticalFieldOfViewInDegrees);
		Assert.Equal(source.HorizontalFieldOfViewInDegrees, target.HorizontalFieldOfViewInDegrees);
	}
}
