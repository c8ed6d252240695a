/*
 * Scores a batch of candidate animation frames for foot placement on the GPU. PoseTextureEncoder
 * writes each frame's pose into a texture. A one-column shader pass is drawn additively with one
 * output row per frame, and the floats read back are added into the caller's cost array. Bone
 * indices for the feet, toes and root are bound to the shader once, in the constructor. Ankle and
 * toe heights are pushed only in PrepareFrame, so ComputeCollisions uses whatever values it last
 * set.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class FootPoseDeformer: EnergyFunctionBase
{
	private readonly CharacterModel context;

	private readonly PoseTextureEncoder poseEncoder;
	private readonly EffectPass2 cameraDT;
	private readonly Texture2D debugEdgesTexture;
	private readonly EffectParameter gridTexture;
	private readonly EffectParameter ankleHeight;
	private readonly EffectParameter toeHeight;
	private readonly EffectParameter leftFoot;
	private readonly EffectParameter leftToe;
	private readonly EffectParameter rightFoot;
	private readonly EffectParameter rightToe;
	private readonly EffectParameter root;
	private Texture2D[] renderTargets;
	private Texture2D[] backTargets;


	public FootPoseDeformer(CharacterModel context)
	{
		this.context = context;

		// The encoder, the pass target and the source texture are all sized for 128 rows, one row
		// per frame in a batch.
		this.poseEncoder = new PoseTextureEncoder(context.GraphicsDevice, context.Character3D, 128);
		this.cameraDT = new EffectPass2(context.GraphicsDevice, StringLookup.LoadString(-1634226416), SurfaceFormat.Single, 1, 128);
		// One-by-128 float texture filled with zeros, used as the source surface for the additive
		// draw.
		this.debugEdgesTexture = new Texture2D(context.GraphicsDevice, 1, 128, 1, TextureUsage.None, SurfaceFormat.Single);
		var data = new float[this.debugEdgesTexture.Width * this.debugEdgesTexture.Height];
		this.debugEdgesTexture.SetData(data);

		this.gridTexture = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634237843)];
		this.ankleHeight = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226314)];
		this.toeHeight = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226364)];
		this.leftFoot = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226348)];
		this.leftToe = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226270)];
		this.rightFoot = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226254)];
		this.rightToe = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226304)];
		this.root = this.cameraDT.GetEffect().Parameters[StringLookup.LoadString(-1634226288)];

		this.leftFoot.SetValue(GetBoneValue(context.Character3D.LFoot));
		this.rightFoot.SetValue(GetBoneValue(context.Character3D.RFoot));
		this.leftToe.SetValue(GetBoneValue(context.Character3D.LToe));
		this.rightToe.SetValue(GetBoneValue(context.Character3D.RToe));
		this.root.SetValue(GetBoneValue(context.Character3D.Root));
	}

	public override Texture2D[] GetRenderTargets()
	{
		return this.renderTargets;
	}

	public override void SetRenderTargets(Texture2D[] value)
	{
		this.renderTargets = value;
	}

	public override Texture2D[] GetBackTargets()
	{
		return this.backTargets;
	}

	public override void SetBackTargets(Texture2D[] value)
	{
		this.backTargets = value;
	}

	public override Texture2D GetOutputTexture()
	{
		return null;
	}

	public override void PrepareFrame(int i, CharacterModel context)
	{
		base.PrepareFrame(i, context);
		this.ankleHeight.SetValue(context.Character3D.AnkleHeight);
		this.toeHeight.SetValue(context.Character3D.ToeHeight);
	}

	public override void ComputeCollisions(AnimationFrame[] frame, double[] result)
	{
		// A lone frame with no pose gets a clone of the character's current pose, so the encoder
		// has a pose to write.
		if (frame.Length == 1 && frame[0].pose == null)
		{
			frame[0].pose = context.Character3D.CurrentPose.Clone();
		}
		this.poseEncoder.UpdateFromStates(frame);
		// The target is reset before each batch because the draw below is additive; otherwise
		// costs from an earlier call would be summed into this one.
		this.cameraDT.Reset();
		this.RenderFrame(frame.Length, this.poseEncoder, this.cameraDT.GetTarget());
		this.ApplyOutput(result);
	}

	public void RenderFrame(int count, PoseTextureEncoder encoder, RenderTarget2D target)
	{
		// One column wide and count rows tall, so frame k lands in row k; for example, 10 frames
		// fill rows 0 to 9.
		Rectangle region = new Rectangle(0, 0, 1, count);
		Rectangle destination = region;
		this.gridTexture.SetValue(this.poseEncoder.WeightTarget.GetTexture());
		this.cameraDT.DrawAdditive((TextureSurface)this.debugEdgesTexture, target, destination, region);
	}

	private float GetBoneValue(Bone3D bone)
	{
		// Turns the bone's index, given the total bone count, into the normalized value the shader
		// parameters take.
		return PostProcessEffect.ToNormalized(bone.Index, context.Character3D.Bones.Count);
	}

	public void ApplyOutput(double[] result)
	{
		this.ReadBack(this.cameraDT.GetTarget(), result);
	}

	public void ReadBack(RenderTarget2D target, double[] result)
	{
		float[] costs = new float[result.Length];
		// Unbinds the render target before its texture is read back.
		context.GraphicsDevice.SetRenderTarget(0, null);
		Rectangle rect = new Rectangle(0, 0, 1, costs.Length);
		target.GetTexture().GetData<float>(0, rect, costs, 0, costs.Length);
		for (int i = 0; i < result.Length; i++)
		{
			// Adds rather than assigns, so this cost stacks onto values other terms already put in
			// result.
			result[i] += costs[i];
		}
		Discard(result);
	}
}
