/*
 * Scores a batch of candidate animation frames with two parts that feed the same result array: a
 * CPU fitness term run through WorkerDispatcher, and a GPU pass. The GPU pass reads each frame's
 * encoded pose together with the current frame's bone positions and fixed per-bone weights.
 * SetCurrentFrame uploads the current positions and hands the frame to the fitness term.
 * ComputeCollisions then encodes the candidates, renders one cost per frame and adds those costs
 * into results. The tile count of 32 sizes the encoder, the pass and the input texture.
 */
using telriNor.XnaIntegration;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PoseTextureDeformer: EnergyFunctionBase
{
	private CharacterModel model;
	private Vector4[] bonePositions;
	private Texture2D positionTexture;
	private float[] boneWeights;
	private Texture2D weightTexture;
	private PoseTextureEncoder encoder;
	private TiledRenderPass renderPass;
	private Texture2D inputTexture;
	private EffectParameter poseTexture;
	private PoseFitnessTerm fitnessTerm;
	private WorkerDispatcher dispatcher;
	private Texture2D[] renderTargets;
	private Texture2D[] backTargets;
	private readonly int tileCount = 32;

	public PoseTextureDeformer(CharacterModel model)
	{
		this.model = model;
		this.fitnessTerm = new PoseFitnessTerm(model);
		this.dispatcher = new WorkerDispatcher(this.fitnessTerm);
		this.bonePositions = new Vector4[model.Character3D.Bones.Count];
		// One Vector4 texel per bone in a single row.
		this.positionTexture = new Texture2D(model.GraphicsDevice, this.bonePositions.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
		this.boneWeights = PoseFitness.ComputeBoneWeights(model.Character3D);
		// The bone weights depend only on the character, so they are computed and uploaded once
		// here.
		this.weightTexture = new Texture2D(model.GraphicsDevice, this.boneWeights.Length, 1, 1, TextureUsage.None, SurfaceFormat.Single);
		this.weightTexture.SetData<float>(this.boneWeights);
		this.encoder = new PoseTextureEncoder(model.GraphicsDevice, model.Character3D, this.tileCount);
		this.renderPass = new TiledRenderPass(model.GraphicsDevice, StringLookup.LoadString(-1634222752), SurfaceFormat.Single, this.bonePositions.Length, this.tileCount);
		// Zero-filled source surface, bones wide and tileCount tall, drawn by the render pass.
		this.inputTexture = new Texture2D(model.GraphicsDevice, this.boneWeights.Length, this.tileCount, 1, TextureUsage.None, SurfaceFormat.Single);
		float[] data = new float[this.inputTexture.Width * this.inputTexture.Height];
		this.inputTexture.SetData<float>(data);
		this.renderPass.GetEffect().Parameters[StringLookup.LoadString(-1634222728)].SetValue(this.weightTexture);
		this.renderPass.GetEffect().Parameters[StringLookup.LoadString(-1634222763)].SetValue(this.positionTexture);
		// Only this parameter is kept, because it is set again on every call; the weight and
		// position textures are bound once here.
		this.poseTexture = this.renderPass.GetEffect().Parameters[StringLookup.LoadString(-1634237843)];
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

	public override AnimationFrame GetCurrentFrame()
	{
		return base.GetCurrentFrame();
	}

	public override void SetCurrentFrame(AnimationFrame frame)
	{
		base.SetCurrentFrame(frame);
		// With no frame or no positions, the texture keeps the previously uploaded positions.
		if (this.GetCurrentFrame() != null && this.GetCurrentFrame().positions != null)
		{
			for (int i = 0; i < this.bonePositions.Length; i++)
			{
				// w is 0 because each position only fills three of the Vector4 components.
				this.bonePositions[i] = new Vector4(this.GetCurrentFrame().positions[i], 0f);
			}
			// Textures are unbound from the device first, because XNA will not set data on a
			// texture that is still bound.
			XnaBitmapConverter.UnbindAllTextures(this.model.GraphicsDevice);
			this.positionTexture.SetData<Vector4>(this.bonePositions);
		}
		this.fitnessTerm.SetCurrentFrame(frame);
	}

	public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
	{
		if (frames.Length == 1 && frames[0].pose == null)
		{
			frames[0].pose = this.model.Character3D.CurrentPose.Clone();
		}
		// The CPU fitness work is started before the GPU pass, and results is passed to
		// DispatchValues after the render; the GPU costs are then added on top.
		this.dispatcher.DispatchItems(frames);
		this.encoder.UpdateFromStates(frames);
		this.poseTexture.SetValue(this.encoder.WeightTarget.GetTexture());
		this.renderPass.RenderWithTextures((TextureSurface)this.inputTexture, null, frames.Length);
		this.dispatcher.DispatchValues(results);
		this.model.GraphicsDevice.SetRenderTarget(0, (RenderTarget2D)null);
		float[] costs = new float[results.Length];
		Texture2D output = this.renderPass.GetTarget().GetTexture();
		// If the output is exactly one row per result, the whole texture is read; otherwise only a
		// one-wide strip of results.Length rows is read, for example rows 0 to 4 for 5 frames.
		if (output.Height == costs.Length)
		{
			output.GetData<float>(costs);
		}
		else
		{
			Rectangle rect = new Rectangle(0, 0, 1, costs.Length);
			output.GetData<float>(0, rect, costs, 0, costs.Length);
		}
		for (int i = 0; i < results.Length; i++)
		{
			results[i] += costs[i];
		}
		Discard(results);
	}
}
