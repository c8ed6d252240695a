/*
 * Extends pose retargeting so the optimiser also moves the cameras: each camera adds five
 * parameters after the pose axes, for altitude, azimuth and an X, Y, Z position offset. Initialize
 * must run first, because it snapshots the model's cameras, resets the character to its bind pose
 * and builds the tracker on both thighs. ApplyParameters then writes the pose through the base
 * class and gives the frame fresh camera clones offset from that snapshot.
 */
using telriNor.Optics;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class CameraSequenceModel : PoseRetargeter
{
	protected List<Camera> cameras;

	/// <summary>
	/// Parameters are unitless: 3 on the X slot moves a camera 0.3 along X, and 2 on an angle slot
	/// adds 1.0 through angleStep.
	/// </summary>
	private Vector3 positionStep = new Vector3(0.1f, 0.1f, 0.1f);
	private float angleStep = 0.5f;

	public CameraSequenceModel()
	{
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override int MaxIterations()
	{
		return 200;
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override int GetSampleCount()
	{
		// Ten samples per parameter: with 6 axes and 2 cameras, 16 parameters give 160 samples.
		return GetParameterCount() * 10;
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override int GetParameterCount()
	{
		return Source.GetAxisCount() + 5 * cameras.Count;
	}

	protected override void Initialize(CharacterModel model)
	{
		model.CostFunction.SetFlagOne(true);
		cameras = new List<Camera>();

		int i = 0;
		while (i < model.Cameras.Count)
		{
			// Offsets in ApplyParameters are always added to these snapshots, never to a previous
			// frame's cameras, so they do not accumulate.
			cameras.Add(model.Cameras[i].Clone());
			i = i + 1;
		}

		ResetToBindPose(model);
		Source = new PoseTracker(model.Character3D, 0, 0, 0);
		Source.AddBone(model.Character3D.LThigh, 0, 0, 5);
		Source.AddBone(model.Character3D.RThigh, 0, 0, 5);
	}

	public override void ApplyParameters(double[] parameters, AnimationFrame frame)
	{
		base.ApplyParameters(parameters, frame);

		frame.cameras = new List<Camera>();
		// Camera parameters start right after the pose axes, in the order altitude, azimuth, X, Y,
		// Z for each camera.
		int index = Source.GetAxisCount();

		int i = 0;
		while (i < cameras.Count)
		{
			frame.cameras.Add(cameras[i].Clone());
			Vector3 position = cameras[i].Position;
			float altitude = cameras[i].Altitude + (float)parameters[index] * angleStep;
			index = index + 1;
			float azimuth = cameras[i].Azimuth + (float)parameters[index] * angleStep;
			index = index + 1;
			position.X = position.X + (float)parameters[index] * positionStep.X;
			index = index + 1;
			position.Y = position.Y + (float)parameters[index] * positionStep.Y;
			index = index + 1;
			position.Z = position.Z + (float)parameters[index] * positionStep.Z;
			index = index + 1;
			frame.cameras[i].Set(position, altitude, azimuth);
			i = i + 1;
		}
	}

	protected override double ExtraCost(double[] parameters)
	{
		return 0;
	}

	private void ResetToBindPose(CharacterModel model)
	{
		// Only rotations return to the bind pose; the current root translation is kept.
		telriNor.CharacterAnimation.Pose3D pose = model.Character3D.BindPose.Clone();
		pose.Translation = model.Character3D.CurrentPose.Translation;
		model.Character3D.CurrentPose = pose;
		telriNor.EulerAngles.EulerAngles123 angles;

		angles = new telriNor.EulerAngles.EulerAngles123(model.Character3D.LShoulder.LocalRotation);
		angles.RXDegrees = angles.RXDegrees - 90;
		model.Character3D.LShoulder.LocalRotation = angles.ToQuaternion();

		angles = new telriNor.EulerAngles.EulerAngles123(model.Character3D.RShoulder.LocalRotation);
		angles.RXDegrees = angles.RXDegrees - 90;
		model.Character3D.RShoulder.LocalRotation = angles.ToQuaternion();
	}
}
