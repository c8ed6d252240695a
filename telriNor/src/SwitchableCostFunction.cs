/*
 * Lets a caller switch which of two capture sessions, built from the same model with different
 * sizes and mesh name sets, does the scoring work. SetUsePrimary records and applies a lasting
 * choice, while SelectPrimary and SelectActive switch for a while and back. Every setter writes
 * both sessions alike, so a switch carries the same shared state as long as changes go through
 * this class.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Wraps two capture sessions. Shared state is written to both, while scoring, preparation and
/// output use only the one held in poseProvider.
/// </summary>
public sealed class SwitchableCostFunction : EnergyFunctionBase
{
	/// <summary>
	/// Built with 256 and SecondaryMeshNames. Active while usePrimary is true and after
	/// SelectPrimary.
	/// </summary>
	private CameraCaptureSession randomTutorialPoseProvider;

	/// <summary>
	/// Built with 384 and PrimaryMeshNames. Active at start and while usePrimary is false.
	/// </summary>
	private CameraCaptureSession randomOnsetPoseProvider;

	/// <summary>
	/// Always one of the two sessions, never null after construction.
	/// </summary>
	private CameraCaptureSession poseProvider;

	/// <summary>
	/// Remembered choice. poseProvider can differ from it between SelectPrimary and SelectActive.
	/// </summary>
	private bool usePrimary;

	public SwitchableCostFunction(CharacterModel model, int renderTargetWidth, int cacheSize)
	{
		// Both take the same model and differ only in the number and mesh name set passed here.
		this.randomTutorialPoseProvider = new CameraCaptureSession(model, 256, ModelSkinner.SecondaryMeshNames);
		this.randomOnsetPoseProvider = new CameraCaptureSession(model, 384, ModelSkinner.PrimaryMeshNames);
		// Matches usePrimary starting false, so the same session is active as after
		// SetUsePrimary(false).
		this.poseProvider = this.randomOnsetPoseProvider;
	}

	public bool GetUsePrimary()
	{
		return this.usePrimary;
	}

	public void SetUsePrimary(bool usePrimary)
	{
		// Also cancels any SelectPrimary override, since poseProvider is set from the new value.
		this.usePrimary = usePrimary;
		// True selects the 256 session with secondary mesh names. False selects the 384 session
		// with primary mesh names.
		this.poseProvider = ((!usePrimary) ? this.randomOnsetPoseProvider : this.randomTutorialPoseProvider);
	}

	/// <summary>
	/// Getters read only the first session. They reflect both only while both are changed through
	/// these setters.
	/// </summary>
	public bool GetFlagOne()
	{
		return this.randomTutorialPoseProvider.IsCapturing();
	}

	/// <summary>
	/// Both sessions get the same value, so the flag survives a switch of poseProvider.
	/// </summary>
	public void SetFlagOne(bool flag)
	{
		this.randomTutorialPoseProvider.SetCapturing(flag);
		this.randomOnsetPoseProvider.SetCapturing(flag);
	}

	public bool GetFlagTwo()
	{
		return this.randomTutorialPoseProvider.IsHidden();
	}

	public void SetFlagTwo(bool flag)
	{
		this.randomTutorialPoseProvider.SetHidden(flag);
		this.randomOnsetPoseProvider.SetHidden(flag);
	}

	public bool GetFlagThree()
	{
		return this.randomTutorialPoseProvider.IsLocked();
	}

	public void SetFlagThree(bool flag)
	{
		this.randomTutorialPoseProvider.SetLocked(flag);
		this.randomOnsetPoseProvider.SetLocked(flag);
	}

	public bool GetFlagFour()
	{
		return this.randomTutorialPoseProvider.HasPendingChanges();
	}

	public void SetFlagFour(bool flag)
	{
		this.randomTutorialPoseProvider.RequestRedraw(flag);
		this.randomOnsetPoseProvider.RequestRedraw(flag);
	}

	public bool GetFlagFive()
	{
		return this.randomTutorialPoseProvider.IsBypassed();
	}

	public void SetFlagFive(bool flag)
	{
		this.randomTutorialPoseProvider.SetBypassed(flag);
		this.randomOnsetPoseProvider.SetBypassed(flag);
	}

	public bool GetFlagSix()
	{
		return this.randomTutorialPoseProvider.IsEnabled();
	}

	public void SetFlagSix(bool flag)
	{
		this.randomTutorialPoseProvider.SetEnabled(flag);
		this.randomOnsetPoseProvider.SetEnabled(flag);
	}

	public bool GetFlagSeven()
	{
		return this.randomTutorialPoseProvider.IsExporting();
	}

	public void SetFlagSeven(bool flag)
	{
		this.randomTutorialPoseProvider.SetExporting(flag);
		this.randomOnsetPoseProvider.SetExporting(flag);
	}

	public int GetActiveValue()
	{
		// Unlike the shared-state getters, these two read the active session.
		return this.poseProvider.GetFrameCount();
	}

	public int GetActiveOffset()
	{
		return this.poseProvider.GetActiveCamera();
	}

	public override Texture2D[] GetRenderTargets()
	{
		return this.randomTutorialPoseProvider.GetRenderTargets();
	}

	public override void SetRenderTargets(Texture2D[] textures)
	{
		// Both sessions receive the same array.
		this.randomTutorialPoseProvider.SetRenderTargets(textures);
		this.randomOnsetPoseProvider.SetRenderTargets(textures);
	}

	public override Texture2D[] GetBackTargets()
	{
		return this.randomTutorialPoseProvider.GetBackTargets();
	}

	public override void SetBackTargets(Texture2D[] textures)
	{
		this.randomTutorialPoseProvider.SetBackTargets(textures);
		this.randomOnsetPoseProvider.SetBackTargets(textures);
	}

	public override AnimationFrame GetCurrentFrame()
	{
		return this.randomTutorialPoseProvider.GetCurrentFrame();
	}

	public override void SetCurrentFrame(AnimationFrame frame)
	{
		this.randomTutorialPoseProvider.SetCurrentFrame(frame);
		this.randomOnsetPoseProvider.SetCurrentFrame(frame);
	}

	public float[] GetWeights()
	{
		return this.randomTutorialPoseProvider.Weights;
	}

	public void SetWeights(float[] weights)
	{
		this.randomTutorialPoseProvider.Weights = weights;
		this.randomOnsetPoseProvider.Weights = weights;
	}

	public override Pose3D GetCurrentPose() {
		return this.randomTutorialPoseProvider.GetCurrentPose();
	}

	public override void SetCurrentPose(Pose3D pose3D) {
		this.randomTutorialPoseProvider.SetCurrentPose(pose3D);
		this.randomOnsetPoseProvider.SetCurrentPose(pose3D);
	}

	public override Pose3D GetReferencePose()
	{
		return this.randomTutorialPoseProvider.GetReferencePose();
	}

	public override void SetReferencePose(Pose3D pose3D)
	{
		this.randomTutorialPoseProvider.SetReferencePose(pose3D);
		this.randomOnsetPoseProvider.SetReferencePose(pose3D);
	}

	/// <summary>
	/// Goes to the active session only.
	/// </summary>
	public override void ComputeCollisions(AnimationFrame[] frames, double[] results) {
		this.poseProvider.ComputeCollisions(frames, results);
	}

	public override void PrepareFrame(int index, CharacterModel model) {
		// Follows a SelectPrimary override too, since it reads poseProvider rather than
		// usePrimary.
		this.poseProvider.PrepareFrame(index, model);
	}

	public override Texture2D GetOutputTexture()
	{
		return this.poseProvider.GetOutputTexture();
	}

	/// <summary>
	/// Overrides the choice without changing usePrimary. SelectActive restores the choice that usePrimary
	/// implies.
	/// </summary>
	public void SelectPrimary()
	{
		this.poseProvider = this.randomTutorialPoseProvider;
	}

	public void SelectActive()
	{
		// Same choice as SetUsePrimary. Example: with usePrimary false, SelectPrimary routes
		// scoring to the 256 session and this call returns it to the 384 one.
		this.poseProvider = this.usePrimary ? this.randomTutorialPoseProvider : this.randomOnsetPoseProvider;
	}
}
