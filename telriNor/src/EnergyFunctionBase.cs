/*
 * Abstract base for per-frame energy terms that keeps the current frame, current pose and
 * reference pose for derived classes and turns a batch of frames into one weight per frame.
 * ComputeWeights allocates a zeroed result array and lets the derived ComputeCollisions fill it.
 * PrepareFrame reads the current frame's translation, so SetCurrentFrame must be called first.
 * Derived classes also expose the textures they render into.
 */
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
	/// Sums, over cameras, the squared projected left-thigh length divided by that camera's pixel
	/// count, weighted by FrameItem's per-camera weight, then halves it; e.g. a 50-pixel projection
	/// on a 100x100 camera with weight 1 gives 0.25, returned as 0.125.
	/// </summary>
	private static double ComputeProjectedScale(Vector3 position, CharacterModel model)
	{
		float[] cameraWeights = FrameItem.ComputeCameraWeights(position, model);
		Vector3 offset = model.Character3D.LThigh.Offset;
		float thighLength = offset.Length();
		double scale = 0.0;
		for (int i = 0; i < model.Cameras.Count; i++)
		{
			float distance = (model.Cameras[i].Position - position).Length();
			double projectedLength = model.Cameras[i].Project(thighLength, distance);
			double pixelCount = (double)(model.Cameras[i].ResolutionWidth * model.Cameras[i].ResolutionHeight);
			double share = projectedLength * projectedLength / pixelCount;
			scale += share * (double)cameraWeights[i];
		}
		// A zero sum, as with no cameras or all weights zero, falls back to 1, so the result is
		// 0.5.
		if (scale == 0.0)
		{
			scale = 1.0;
		}
		return 0.5 * scale;
	}

	public double ComputeWeight(CharacterModel model)
	{
		// Evaluates a single new AnimationFrame and returns its one weight.
		AnimationFrame[] frames = new AnimationFrame[]
		{
			new AnimationFrame()
		};
		return this.ComputeWeights(frames)[0];
	}

	public double[] ComputeWeights(AnimationFrame[] frames)
	{
		// The array starts at zero, so implementations that add into results begin from zero.
		double[] weights = new double[frames.Length];
		this.ComputeCollisions(frames, weights);
		return weights;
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
