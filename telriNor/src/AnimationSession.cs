using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

/// <summary>
/// Combines video rendering, pose solving, contact and deformation terms into one energy function.
/// </summary>
public sealed class AnimationSession : EnergyFunctionBase
{
	private CharacterModel model;
	private VideoFrameRenderer frameRenderer;
	private PoseSolver poseSolver;
	private WorkerDispatcher dispatcher;
	private ContactMapRenderer contactRenderer;
	private PoseTextureDeformer deformer;
	private Character3D character;
	public float[] cameraWeights;

	public AnimationSession(CharacterModel model, int width, int height, string[] names)
	{
		this.model = model;
		frameRenderer = new VideoFrameRenderer(model, width, height, names);
		poseSolver = new PoseSolver(model);
		dispatcher = new WorkerDispatcher(poseSolver);
		contactRenderer = new ContactMapRenderer(model);
		deformer = new PoseTextureDeformer(model);
		character = model.Character3D;
		// Every component must exist by this point, because SetCurrentFrame forwards the frame to
		// each one. Only contactRenderer may be null.
		SetCurrentFrame(new AnimationFrame());
		GetCurrentFrame().pose = character.BindPose.Clone();
		// The matrix cache is computed from the frame's pose at this point only, so replacing the
		// pose later does not update it here.
		GetCurrentFrame().matrixCache = character.ToAbsolutePose(GetCurrentFrame().pose);
		SetCameraBlendingEnabled(true);
		SetFrozen(false);
		SetLocked(false);
	}

	/// <summary>
	/// Each session flag is stored on poseSolver under a different name. For example, camera
	/// blending is poseSolver.UseRoot.
	/// </summary>
	public bool IsCameraBlendingEnabled()
	{
		return poseSolver.UseRoot;
	}

	public void SetCameraBlendingEnabled(bool value)
	{
		poseSolver.UseRoot = value;
	}

	public bool IsFrozen()
	{
		return poseSolver.UseAbsolutePose;
	}

	public void SetFrozen(bool value)
	{
		poseSolver.UseAbsolutePose = value;
	}

	public bool IsLocked()
	{
		return poseSolver.UseLimbs;
	}

	public void SetLocked(bool value)
	{
		poseSolver.UseLimbs = value;
	}

	public bool IsRootMotionActive()
	{
		return poseSolver.IsSpineEnabled();
	}

	public void SetRootMotion(bool value)
	{
		poseSolver.SetSpineEnabled(value);
	}

	public bool IsPoseOverridden()
	{
		return poseSolver.Disabled;
	}

	public void SetPoseOverridden(bool value)
	{
		poseSolver.Disabled = value;
	}

	public bool IsArmsEnabled()
	{
		return poseSolver.UseArms;
	}

	public void SetArmsEnabled(bool value)
	{
		poseSolver.UseArms = value;
	}

	public int FrameCount()
	{
		return frameRenderer.GetResolutionWidth();
	}

	public int KeyCount()
	{
		return frameRenderer.GetResolutionHeight();
	}

	public override Texture2D[] GetRenderTargets()
	{
		return frameRenderer.GetRenderTargets();
	}

	public override void SetRenderTargets(Texture2D[] targets)
	{
		frameRenderer.SetRenderTargets(targets);
	}

	public override Texture2D[] GetBackTargets()
	{
		return frameRenderer.GetBackTargets();
	}

	public override void SetBackTargets(Texture2D[] targets)
	{
		frameRenderer.SetBackTargets(targets);
	}

	public override AnimationFrame GetCurrentFrame()
	{
		return frameRenderer.GetCurrentFrame();
	}

	public override void SetCurrentFrame(AnimationFrame frame)
	{
		frameRenderer.SetCurrentFrame(frame);
		poseSolver.SetCurrentFrame(frame);
		// contactRenderer is the only component allowed to be null.
		if (contactRenderer != null)
		{
			contactRenderer.SetCurrentFrame(frame);
		}
		deformer.SetCurrentFrame(frame);
	}

	public override Pose3D GetCurrentPose()
	{
		return poseSolver.GetCurrentPose();
	}

	public override void SetCurrentPose(Pose3D pose)
	{
		poseSolver.SetCurrentPose(pose);
	}

	public override Pose3D GetReferencePose()
	{
		return poseSolver.GetReferencePose();
	}

	public override void SetReferencePose(Pose3D pose)
	{
		poseSolver.SetReferencePose(pose);
	}

	public override void ComputeCollisions(AnimationFrame[] frames, double[] values)
	{
		// With the pose overridden, only the deformer scores frames, and nothing is rendered or
		// dispatched.
		if (IsPoseOverridden())
		{
			deformer.ComputeCollisions(frames, values);
			return;
		}
		bool useDispatcher = true;
		// A single frame is solved inline by poseSolver. Larger batches go to the dispatcher,
		// which takes the frames here and hands back values after rendering.
		if (frames.Length == 1)
		{
			useDispatcher = false;
		}
		if (useDispatcher && dispatcher != null)
		{
			dispatcher.DispatchItems(frames);
		}
		// Rendering needs back targets. Without them, the contact renderer computes collisions
		// directly instead.
		bool render = !IsPoseOverridden() && GetBackTargets() != null;
		if (render)
		{
			frameRenderer.UploadPoses(frames);
			if (IsCameraBlendingEnabled())
			{
				for (int i = 0; i < model.Cameras.Count; i++)
				{
					// When cameraWeights is set, it needs an entry for every camera. When it is
					// null, every camera is weighted 1.
					if (cameraWeights != null)
					{
						frameRenderer.blendWeight = cameraWeights[i];
					}
					else
					{
						frameRenderer.blendWeight = 1f;
					}
					frameRenderer.activeCameraIndex = i;
					frameRenderer.RenderFrameBatches(frames);
				}
			}
			else
			{
				frameRenderer.blendWeight = 1f;
				frameRenderer.activeCameraIndex = model.CurrentCameraIndex;
				frameRenderer.RenderFrameBatches(frames);
			}
			if (contactRenderer != null)
			{
				// Runs after all camera passes and takes the frame renderer's pose batch.
				contactRenderer.RenderPoses(frames.Length, frameRenderer.GetPoseBatch());
			}
		}
		else if (contactRenderer != null)
		{
			contactRenderer.ComputeCollisions(frames, values);
		}
		if (!useDispatcher)
		{
			poseSolver.ComputeCollisions(frames, values);
		}
		if (render)
		{
			// Rendered results go into values only after the camera passes and any inline solve
			// have finished.
			frameRenderer.ReadGradients(values);
			if (contactRenderer != null)
			{
				contactRenderer.AccumulateCollisions(frames, values);
			}
		}
		if (useDispatcher && dispatcher != null)
		{
			dispatcher.DispatchValues(values);
		}
		Discard(values);
	}

	public override Texture2D GetOutputTexture()
	{
		// Always shows the current camera, and leaves activeCameraIndex set to it for later calls.
		frameRenderer.activeCameraIndex = model.CurrentCameraIndex;
		return frameRenderer.GetOutputTexture();
	}

	public override void PrepareFrame(int index, CharacterModel characterModel)
	{
		base.PrepareFrame(index, characterModel);
		// Only one set of components is initialized here, so set the override flag before
		// PrepareFrame. Switching it afterwards leaves the other set uninitialized by this call.
		if (IsPoseOverridden())
		{
			deformer.PrepareFrame(index, characterModel);
			return;
		}
		frameRenderer.PrepareFrame(index, characterModel);
		poseSolver.PrepareFrame(index, characterModel);
		if (contactRenderer != null)
		{
			contactRenderer.PrepareFrame(index, characterModel);
		}
	}
}
