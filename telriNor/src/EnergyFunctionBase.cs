using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public abstract class EnergyFunctionBase
{
	protected double AverageDistance;
	private AnimationFrame currentFrame;
	private Pose3D currentPose;
	private Pose3D referencePose;

	public virtual AnimationFrame GetCurrentFrame()
	{
		return this.currentFrame;
	}

	public virtual void SetCurrentFrame(AnimationFrame frame)
	{
		this.currentFrame = frame;
	}

	public virtual Pose3D GetCurrentPose()
	{
		return this.currentPose;
	}

	public virtual void SetCurrentPose(Pose3D pose)
	{
		this.currentPose = pose;
	}

	public virtual Pose3D GetReferencePose()
	{
		return this.referencePose;
	}

	public virtual void SetReferencePose(Pose3D pose)
	{
		this.referencePose = pose;
	}

	public abstract void ComputeCollisions(AnimationFrame[] frames, double[] results);

	public virtual void PrepareFrame(int index, CharacterModel model)
	{
		this.AverageDistance = EnergyFunctionBase.ComputeProjectedScale(this.GetCurrentFrame().pose.Translation, model);
	}

	/// <summary>
	/// Sums, for each camera, the squared projected left-thigh length divided by that camera's
	/// pixel count, weighted by the camera weights. For example, 100 px on 640x480 gives
	/// 10000/307200 ≈ 0.0326; with weight 1 the result is about 0.0163.
	/// </summary>
	private static double ComputeProjectedScale(Vector3 position, CharacterModel model)
	{
		float[] array = FrameItem.ComputeCameraWeights(position, model);
		Vector3 offset = model.Character3D.LThigh.Offset;
		float num = offset.Length();
		double num2 = 0.0;
		for (int i = 0; i < model.Cameras.Count; i++)
		{
			float num3 = (model.Cameras[i].Position - position).Length();
			double num4 = model.Cameras[i].Project(num, num3);
			double num5 = (double)(model.Cameras[i].ResolutionWidth * model.Cameras[i].ResolutionHeight);
			double num6 = num4 * num4 / num5;
			num2 += num6 * (double)array[i];
		}
		// The fallback to 1 keeps the scale from being zero when no camera contributes.
		if (num2 == 0.0)
		{
			num2 = 1.0;
		}
		return 0.5 * num2;
	}

	public double ComputeWeight(CharacterModel model)
	{
		AnimationFrame[] array = new AnimationFrame[]
		{
			new AnimationFrame()
		};
		double[] array2 = this.ComputeWeights(array);
		return array2[0];
	}

	public double[] ComputeWeights(AnimationFrame[] array)
	{
		// This is a fresh zeroed array, because ComputeCollisions adds into it.
		double[] array2 = new double[array.Length];
		this.ComputeCollisions(array, array2);
		return array2;
	}

	public static void Discard(double[] array)
	{
		for (int i = 0; i < array.Length; i++)
		{
		}
	}

	public abstract Texture2D GetOutputTexture();

	public abstract Texture2D[] GetRenderTargets();

	public abstract void SetRenderTargets(Texture2D[] targets);

	public abstract Texture2D[] GetBackTargets();

	public abstract void SetBackTargets(Texture2D[] targets);
}
