/*
 * Renders batches of candidate character poses against the active camera's sensor images and turns
 * them into one error value per pose. PrepareFrame resolves the prefiltered and IR (or derived
 * depth) textures to the working resolution and syncs cameras, light and skin into the renderer.
 * ComputeCollisions then uploads the poses and draws each batch into the scene target, with each
 * color-write mask holding its own grid of tiles. The blur pass and tile renderer reduce each
 * batch, and the reduced floats are read back. ScoreSinglePose and ScoreBatchedPoses instead
 * average tiles on the CPU, and GetOutputTexture blends one rendered pose with the sensor images.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.Optics;


public sealed class VideoFrameRenderer : EnergyFunctionBase
{
	private CharacterModel model;
	private SkinnedCharacterRenderer renderer;
	private int sourceWidth;
	private int sourceHeight;
	private int resolutionWidth;
	private int resolutionHeight;
	/// <summary>
	/// Tiles per row and rows in the grid drawn under one color-write mask; tilesPerRow * tileRows
	/// poses share one mask within a batch.
	/// </summary>
	public readonly int tilesPerRow;
	public readonly int tileRows;
	private readonly int poseCapacity;
	/// <summary>
	/// One write mask per packed channel; a pose's index within a batch, divided by the tile count,
	/// picks its mask, so with 8 tiles batch pose 13 lands in mask 1, tile 5.
	/// </summary>
	private ColorWriteChannels[] channelMasks;
	/// <summary>
	/// Gray level subtracted from the red channel when a Color-format scene target is averaged in
	/// ComputeMeanValue.
	/// </summary>
	private readonly float neutralLevel;
	private readonly Color clearColor;
	/// <summary>
	/// Poses per pass of RenderFrameBatches; the drawing, the tile offsets and the ReadGradients
	/// indexing line up only when this equals tilesPerRow * tileRows * channelMasks.Length.
	/// </summary>
	private readonly int batchSize;
	private readonly int maxBatchCount;
	private RenderTarget2D sceneTarget;
	private DepthStencilBuffer depthBuffer;
	private BlurEffectPass blurPass;
	private string debugLog = "";
	/// <summary>
	/// Scale handed to the tile renderer at the start of each RenderFrameBatches call.
	/// </summary>
	public float blendWeight = 0;
	/// <summary>
	/// Camera whose sensor textures and camera slot every render path indexes; the initial -1 must
	/// be replaced by a valid index before any rendering.
	/// </summary>
	public int activeCameraIndex = -1;
	private Texture2D[] prefilteredTextures;
	private EffectPass2[] prefilteredResolvers;
	private Texture2D[] prefilteredResolved;
	private Texture2D[] irTextures;
	private EffectPass2[] irResolvers;
	private Texture2D[] irResolved;
	private CameraEffect[] depthEffects;
	private Texture2D[] depthTextures;
	private float[] scratchValues;
	private ScreenSpaceTileRenderer tileRenderer;
	/// <summary>
	/// Float readback of the tile target, four values per texel (one per channel), filled by
	/// ReadGradients.
	/// </summary>
	private float[] errorBuffer;
	private TextureBlendEffect blendEffect;
	private PoseAtlasRenderer atlasRenderer;
	
	/// <summary>
	/// Working copies of the model cameras at the working resolution; per-pose camera overrides are
	/// copied into the active slot and stay there until SyncCameras runs again.
	/// </summary>
	private System.Collections.Generic.List<Camera> cameras;
	/// <summary>
	/// When true, RenderUniformBatch clears depth before every mask after the first, so poses drawn
	/// under an earlier mask, which cover the same pixels, cannot occlude later ones.
	/// </summary>
	private bool clearDepthPerChannel = true;


	public int GetResolutionWidth()
	{
		return this.resolutionWidth;
	}

	public int GetResolutionHeight()
	{
		return this.resolutionHeight;
	}

	/// <summary>
	/// The render targets exposed here are the raw prefiltered sensor textures, one per camera,
	/// which UpdateSensorTextures resolves into prefilteredResolved.
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public override Texture2D[] GetRenderTargets()
	{
		return this.prefilteredTextures;
	}
	
	[System.Runtime.CompilerServices.SpecialName]
	public override void SetRenderTargets(Texture2D[] value)
	{
		this.prefilteredTextures = value;
	}
	
	/// <summary>
	/// The back targets are the IR sensor textures, resolved into irResolved and, for depth video,
	/// combined with the prefiltered ones into depthTextures.
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public override Texture2D[] GetBackTargets()
	{
		return this.irTextures;
	}
	
	[System.Runtime.CompilerServices.SpecialName]
	public override void SetBackTargets(Texture2D[] value)
	{
		this.irTextures = value;
	}

	public PoseTextureEncoder GetPoseBatch()
	{
		return this.renderer.batchSkinning.AbsPoseBatch;
	}

	private static bool UseLocalPoseRetargeting()
	{
		return false;
	}

	/// <summary>
	/// Sets light and skin appearance before the shadow pass, then uploads poseCapacity copies of
	/// the bind pose to the renderer.
	/// </summary>
	private void InitializeBindPoses()
	{
		AnimationFrame[] poses = new AnimationFrame[this.poseCapacity];
		for (int i = 0; i < poses.Length; i++)
		{
			poses[i] = new AnimationFrame();
			poses[i].pose = this.model.Character3D.BindPose.Clone();
		}
		this.renderer.SetLightPosition(this.model.Light.Position);
		this.renderer.SetAmbientLight(this.model.Light.AmbientLightIntencity);
		this.renderer.ApplyAppearance(this.model.Character3DVisualizer.Skin.GetAppearance());
		this.renderer.RenderShadowPass();
		this.renderer.ApplyPoses(poses);
	}
	
	
	
	/// <summary>
	/// The three steps must run in this order: the tile target gains one strip per batch while
	/// rendering and is read and cleared only at the end.
	/// </summary>
	public override void ComputeCollisions(AnimationFrame[] poses, double[] errors)
	{
		this.UploadPoses(poses);
		this.RenderFrameBatches(poses);
		this.ReadGradients(errors);
	}

	public void UploadPoses(AnimationFrame[] poses)
	{
		// Tracks whether any pose carries its own camera array; only when none do is the blur
		// input refreshed below.
		bool noPoseHasCameras = true;
		for (int i = 0; i < poses.Length; i++)
		{
			// A null pose is replaced in the caller's array by a clone of the character's current
			// pose, so the frames are changed in place.
			if (poses[i].pose == null)
			{
				poses[i].pose = this.model.Character3D.CurrentPose.Clone();
			}
			if(poses[i].cameras!=null)
			{
				noPoseHasCameras = false;
			}
		}
		
		this.renderer.ApplyPoses(poses);

		if (noPoseHasCameras)
		{
			// Stitches the renderer's weight target for the working cameras into an atlas and
			// makes it the blur pass texture used when each batch is reduced.
			Texture2D posesRenderTarget = this.renderer.batchSkinning.AbsPoseBatch.WeightTarget.GetTexture();
			Texture2D posesStitched = this.atlasRenderer.Render(posesRenderTarget, this.cameras, poses.Length);
			blurPass.SetTexture(posesStitched);
		}
	}
	
	/// <summary>
	/// Assumes model.Cameras has at least as many entries as the working list; each copy is forced
	/// to the working resolution whatever the model camera's own is.
	/// </summary>
	private void SyncCameras()
	{
		for (int i = 0; i < this.cameras.Count; i++)
		{
			this.model.Cameras[i].CopyTo(this.cameras[i]);
			this.cameras[i].ResolutionWidth = this.resolutionWidth;
			this.cameras[i].ResolutionHeight = this.resolutionHeight;
		}
	}

	public void RenderFrameBatches(AnimationFrame[] poses)
	{
		this.tileRenderer.SetScale(this.blendWeight);

		Texture2D backgroundTexture = null;
		Texture2D foregroundTexture = null;
		// Sensor textures come from the resolved arrays of the active camera; for depth video the
		// foreground is the derived depth image instead of the IR image.
		if (this.GetRenderTargets() != null)
		{
			backgroundTexture = this.prefilteredResolved[this.activeCameraIndex];
		}
		if (this.GetBackTargets() != null)
		{
			foregroundTexture = (this.model.IsDepthVideo ? this.depthTextures[this.activeCameraIndex] : this.irResolved[this.activeCameraIndex]);
		}
		this.renderer.SetBackgroundTexture(backgroundTexture);
		this.renderer.SetForegroundTexture(foregroundTexture);

		this.model.GraphicsDevice.RenderState.MultiSampleAntiAlias = false;

		bool isUniformBatch = IsUniformBatch(poses);

		// Ceiling division: 70 poses with batchSize 32 give 2 full batches plus one of 6, so
		// batchCount is 3 and the last currentBatchLength is min(32, 70 - 64) = 6.
		int batchCount = poses.Length / this.batchSize;
		if (poses.Length % this.batchSize > 0)
		{
			batchCount++;
		}
		for(int i=0; i<batchCount; i++)
		{
			int currentBatchStart = this.batchSize * i;
			int currentBatchLength = System.Math.Min(this.batchSize, poses.Length - currentBatchStart);
			RenderTarget2D renderResult;
			if (isUniformBatch)
			{
				renderResult = this.RenderUniformBatch(poses, currentBatchStart, currentBatchLength);
			}
			else
			{
				renderResult = this.RenderPerPoseBatch(poses, currentBatchStart, currentBatchLength);
			}

			// Each batch's reduced output goes one tile grid further along the tile target: with
			// 32-pose batches and 4 masks, batch 2 starts at offset 8 * 2 = 16, matching the texel
			// offset in ReadGradients.
			int posesPerChannel = this.batchSize / this.channelMasks.Length;
			int subBatchStart = posesPerChannel * i;
			this.tileRenderer.DrawTile((TextureSurface)renderResult, subBatchStart);
		}
	}

	private static bool IsUniformBatch(AnimationFrame[] poses)
	{
		// True only when no pose overrides appearance or cameras, which allows each mask's poses
		// to be drawn with one instanced call and one camera.
		bool isUniformBatch = true;
		for (int i = 0; i < poses.Length; i++)
		{
			if (poses[i].appearance != null || poses[i].cameras != null)
			{
				isUniformBatch = false;
			}
		}
		return isUniformBatch;
	}

	/// <summary>
	/// Binds the scene target and depth buffer with depth test and write on, counter-clockwise
	/// culling, no blending and a viewport covering the whole target.
	/// </summary>
	private void PrepareRenderTarget()
	{
		this.model.GraphicsDevice.SetRenderTarget(0, this.sceneTarget);
		this.model.GraphicsDevice.DepthStencilBuffer = this.depthBuffer;
		this.model.GraphicsDevice.RenderState.DepthBufferEnable = true;
		this.model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
		this.model.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
		this.model.GraphicsDevice.RenderState.AlphaBlendEnable = false;
		Viewport viewport = this.model.GraphicsDevice.Viewport;
		viewport.X = 0;
		viewport.Y = 0;
		viewport.Width = this.sceneTarget.Width;
		viewport.Height = this.sceneTarget.Height;
		this.model.GraphicsDevice.Viewport = viewport;
	}
	
	private RenderTarget2D RenderPerPoseBatch(AnimationFrame[] poses, int startPoseIndex, int currentBatchLength)
	{
		this.PrepareRenderTarget();
		// Color is cleared once; depth is cleared per mask below because every mask's tile grid
		// covers the same pixels.
		this.model.GraphicsDevice.Clear(ClearOptions.Target, this.clearColor, 1f, 0);

		for (int channelIndex = 0; channelIndex < this.channelMasks.Length; channelIndex++)
		{
			this.model.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1f, 0);
			// Mask c of a batch starting at s takes poses from s + c * tiles onward, row by row;
			// with a 4x2 grid, mask 1 row 1 column 2 is pose s + 8 + 4 + 2 = s + 14.
			int startPoseIndexForChannel = startPoseIndex + channelIndex * this.tileRows * this.tilesPerRow;
			for (int row = 0; row < this.tileRows; row++)
			{
				int startPoseIndexForRow = startPoseIndexForChannel + row * this.tilesPerRow;
				for (int column = 0; column < this.tilesPerRow; column++)
				{
					int poseIndex = startPoseIndexForRow + column;
					// Skips tile slots past the end of this batch, so a short last batch leaves
					// those tiles at the clear color.
					if (poseIndex < startPoseIndex + currentBatchLength)
					{
						if (poses[poseIndex].cameras != null)
						{
							// The override is copied into the shared active camera slot and
							// remains there for later poses that have no cameras of their own.
							poses[poseIndex].cameras[this.activeCameraIndex].CopyTo(this.cameras[this.activeCameraIndex]);
							this.cameras[this.activeCameraIndex].ResolutionWidth = this.resolutionWidth;
							this.cameras[this.activeCameraIndex].ResolutionHeight = this.resolutionHeight;
						}
						if (poses[poseIndex].appearance != null)
						{
							// A changed appearance needs the shadow pass rerun; the applied
							// appearance also stays on the renderer for the poses that follow.
							this.renderer.ApplyAppearance(poses[poseIndex].appearance);
							this.renderer.RenderShadowPass();
						}
						Camera camera = this.cameras[this.activeCameraIndex];
						
						// Target and depth state are re-applied before each single-pose draw,
						// after any shadow pass above.
						this.PrepareRenderTarget();
						this.model.GraphicsDevice.RenderState.ColorWriteChannels = this.channelMasks[channelIndex];
						this.renderer.SetCamera(camera.View, camera.Projection, camera.Position, camera.Direction);
						this.renderer.DrawInstances(poseIndex, 1);
						this.renderer.EndPass();
					}
				}
			}
		}

		// Restores full color writes and detaches depth so later passes on the device are neither
		// masked nor depth-tested.
		this.model.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
		this.model.GraphicsDevice.RenderState.DepthBufferEnable = false;
		this.model.GraphicsDevice.DepthStencilBuffer = null;

		// Tiles filled in the first mask's grid, the count passed to the blur pass; 20 poses in an
		// 8-tile grid give 8.
		int renderedImageCount = System.Math.Min(currentBatchLength, this.tileRows * this.tilesPerRow);
		return this.blurPass.RenderPrimaryPass((TextureSurface)this.sceneTarget, renderedImageCount);
	}
	
	private RenderTarget2D RenderUniformBatch(AnimationFrame[] poses, int startPoseIndex, int currentBatchLength)
	{
		this.model.GraphicsDevice.SetRenderTarget(0, this.sceneTarget);
		this.model.GraphicsDevice.DepthStencilBuffer = this.depthBuffer;
		this.model.GraphicsDevice.RenderState.DepthBufferEnable = true;
		this.model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
		this.model.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
		this.model.GraphicsDevice.RenderState.AlphaBlendEnable = false;
		Viewport viewport = this.model.GraphicsDevice.Viewport;
		viewport.X = 0;
		viewport.Y = 0;
		viewport.Width = this.sceneTarget.Width;
		viewport.Height = this.sceneTarget.Height;
		this.model.GraphicsDevice.Viewport = viewport;
		// Clear(Color) also clears depth, so the first mask starts with an empty depth buffer and
		// only later masks need the explicit depth clear.
		this.model.GraphicsDevice.Clear(this.clearColor);
		this.renderer.SetCamera(this.cameras[this.activeCameraIndex].View, this.cameras[this.activeCameraIndex].Projection, this.cameras[this.activeCameraIndex].Position, this.cameras[this.activeCameraIndex].Direction);
		for (int i = 0; i < this.channelMasks.Length; i++)
		{
			int startPoseIndexForChannel = startPoseIndex + i * this.tileRows * this.tilesPerRow;
			// Poses left for mask i, capped at one grid: with 8 tiles and a batch of 20, masks get
			// 8, 8, 4 and -4, and the last one is skipped.
			int infoPosesCountPerChannel = System.Math.Min(this.tileRows * this.tilesPerRow, currentBatchLength - i * this.tileRows * this.tilesPerRow);
			if (infoPosesCountPerChannel > 0)
			{
				this.model.GraphicsDevice.RenderState.ColorWriteChannels = this.channelMasks[i];
				if (i > 0)
				{
					if (this.clearDepthPerChannel)
					{
						this.model.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1f, 0);
					}
				}
				this.renderer.DrawInstances(startPoseIndexForChannel, infoPosesCountPerChannel);
			}
		}
		this.renderer.EndPass();
		this.model.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
		this.model.GraphicsDevice.RenderState.DepthBufferEnable = false;
		this.model.GraphicsDevice.DepthStencilBuffer = null;
		int renderedImageCount = System.Math.Min(currentBatchLength, this.tileRows * this.tilesPerRow);
		// startPoseIndex / batchSize is the batch number; the value the atlas renderer returns for
		// that batch and camera is passed to the scaled blur pass.
		float normalizationCoefficient = this.atlasRenderer.GetWrappedIndex(startPoseIndex / this.batchSize, this.activeCameraIndex);
		return this.blurPass.RenderScaledPass((TextureSurface)this.sceneTarget, renderedImageCount, normalizationCoefficient);
	}

	public void ReadGradients(double[] errors)
	{
		// The integer product and division happen before conversion to double: 64 x 48 gives 3072
		// / 4 = 768.
		double pixelNormalizer = this.resolutionWidth * this.resolutionHeight / 4;
		int batchCount = (int)System.Math.Ceiling((double)((float)errors.Length / (float)this.batchSize));
		// The tile target is read as a one-texel-wide column holding tilesPerRow * tileRows texels
		// per batch.
		Rectangle tempRect = new Rectangle(0, 0, 1, this.tilesPerRow * this.tileRows * batchCount);
		
		Texture2D resultTexture = this.tileRenderer.GetTarget().GetTexture();
		// Reads the whole texture when its height matches, otherwise only the top rect,
		// tempRect.Height * 4 floats.
		if (resultTexture.Height == tempRect.Height)
			resultTexture.GetData<float>(this.errorBuffer);
		else
			resultTexture.GetData<float>(0, new Rectangle?(tempRect), this.errorBuffer, 0, tempRect.Height * 4);
		for (int i = 0; i < batchCount; i++)
		{
			for (int j = 0; j < this.channelMasks.Length; j++)
			{
				for (int k = 0; k < this.tileRows * this.tilesPerRow; k++)
				{
					// errorIndex picks the pose and bufferIndex its float: pose 45 with 32-pose
					// batches, 4 masks and 8 tiles is batch 1, mask 1, tile 5, read from float 32
					// + 5 * 4 + 1 = 53.
					int errorIndex = this.batchSize * i + this.tileRows * this.tilesPerRow * j + k;
					int texelOffset = k * 4 + j;
					int bufferIndex = this.tileRows * this.tilesPerRow * 4 * i + texelOffset;
					if (errorIndex < errors.Length)
					{
						float value = this.errorBuffer[bufferIndex];
						double error = value / pixelNormalizer;
						// Values are added to what errors already holds, so the caller's array
						// must start at the wanted base.
						errors[errorIndex] += error;
					}
				}
			}
		}

		// Clearing here leaves the tile target empty for the next ComputeCollisions.
		this.tileRenderer.ClearTarget();
		Discard(errors);
	}
	
	/// <summary>
	/// Keeps one resolver per sensor texture and recreates the whole set only when the texture
	/// count changes; depth video uses single-float targets and a named technique, otherwise Color.
	/// </summary>
	private void ResolveTextures(Texture2D[] sensorTextures, ref EffectPass2[] privateResolveTargets, ref Texture2D[] privateResolveTextures)
	{
		if (sensorTextures == null)
		{
			return;
		}
		if (privateResolveTargets == null || privateResolveTargets.Length != sensorTextures.Length)
		{
			privateResolveTargets = new EffectPass2[sensorTextures.Length];
			for (int i = 0; i < privateResolveTargets.Length; i++)
			{
				SurfaceFormat format;
				if (this.model.IsDepthVideo)
				{
					format = SurfaceFormat.Single;
				}
				else
				{
					format = SurfaceFormat.Color;
				}
				privateResolveTargets[i] = new EffectPass2(this.model.GraphicsDevice, StringLookup.LoadString(-1634234877), format, this.resolutionWidth, this.resolutionHeight);
				if (this.model.IsDepthVideo)
				{
					privateResolveTargets[i].GetEffect().CurrentTechnique = privateResolveTargets[i].GetEffect().Techniques[StringLookup.LoadString(-1634223052)];
				}
			}
			privateResolveTextures = new Texture2D[sensorTextures.Length];
		}
		// Depth is disabled and the depth buffer detached for the resolve passes; afterwards the
		// back buffer is rebound, depth test and write are turned back on, and the previous depth
		// buffer is restored.
		this.model.GraphicsDevice.RenderState.DepthBufferEnable = false;
		this.model.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
		DepthStencilBuffer depthStencilBuffer = this.model.GraphicsDevice.DepthStencilBuffer;
		this.model.GraphicsDevice.DepthStencilBuffer = null;
		for (int i = 0; i < privateResolveTargets.Length; i++)
		{
			// A texture already at the resolver's target size is used as is; any other size goes
			// through the resolver pass.
			if (privateResolveTargets[i].GetTarget().Width == sensorTextures[i].Width && privateResolveTargets[i].GetTarget().Height == sensorTextures[i].Height)
			{
				privateResolveTextures[i] = sensorTextures[i];
			}
			else
			{
				privateResolveTextures[i] = privateResolveTargets[i].Apply(sensorTextures[i]);
			}
		}
		this.model.GraphicsDevice.SetRenderTarget(0, null);
		this.model.GraphicsDevice.RenderState.DepthBufferEnable = true;
		this.model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
		this.model.GraphicsDevice.DepthStencilBuffer = depthStencilBuffer;
	}
	
	[System.Runtime.CompilerServices.SpecialName]
	public override void PrepareFrame(int index, CharacterModel model)
	{
		// Sensor textures are resolved first; PrepareScene then syncs cameras, light and skin and
		// reruns the shadow pass.
		base.PrepareFrame(index, model);
		this.UpdateSensorTextures();
		this.PrepareScene();
	}
	
	private void PrepareScene()
	{
		this.SyncCameras();
		this.renderer.SetLightPosition(this.model.Light.Position);
		this.renderer.SetAmbientLight(this.model.Light.AmbientLightIntencity);
		this.renderer.ApplyAppearance(this.model.Character3DVisualizer.Skin.GetAppearance());
		this.renderer.RenderShadowPass();
	}
	
	private void UpdateSensorTextures()
	{
		this.ResolveTextures(this.prefilteredTextures, ref this.prefilteredResolvers, ref this.prefilteredResolved);
		this.ResolveTextures(this.irTextures, ref this.irResolvers, ref this.irResolved);
		// Depth images need both prefiltered and IR textures; the loop runs over irTextures but
		// indexes arrays sized by prefilteredTextures, so both must have the same count.
		if (this.model.IsDepthVideo && this.prefilteredTextures != null && this.irTextures != null)
		{
			if (this.depthEffects == null || this.depthEffects.Length != this.prefilteredTextures.Length)
			{
				this.depthEffects = new CameraEffect[this.prefilteredTextures.Length];
				this.depthTextures = new Texture2D[this.prefilteredTextures.Length];
				for (int i = 0; i < this.prefilteredTextures.Length; i++)
				{
					this.depthEffects[i] = new CameraEffect(this.model.GraphicsDevice, SurfaceFormat.Single, this.resolutionWidth, this.resolutionHeight);
				}
			}
			for (int i = 0; i < this.irTextures.Length; i++)
			{
				// An IR texture already at working resolution is paired with the raw prefiltered
				// texture; otherwise both inputs come from the resolvers' target textures.
				if (this.irTextures[i].Width == this.resolutionWidth && this.irTextures[i].Height == this.resolutionHeight)
				{
					this.depthTextures[i] = this.depthEffects[i].Render(this.irTextures[i], this.prefilteredTextures[i], this.cameras[i]);
				}
				else
				{
					this.depthTextures[i] = this.depthEffects[i].Render(this.irResolvers[i].GetTarget().GetTexture(), this.prefilteredResolvers[i].GetTarget().GetTexture(), this.cameras[i]);
				}
			}
		}
	}
	
	/// <summary>
	/// Refreshes the sensor textures, then renders the character's current pose and blends it with
	/// them.
	/// </summary>
	public override Texture2D GetOutputTexture()
	{
		this.UpdateSensorTextures();
		
		return this.RenderOutputTexture();
	}
	private Texture2D RenderOutputTexture()
	{
		AnimationFrame[] poses = new AnimationFrame[1];
		poses[0] = new AnimationFrame();
		poses[0].pose = this.model.Character3D.CurrentPose.Clone();
		Texture2D allRT = this.RenderPoses(poses, 1);
		Texture2D prefilteredTexture = null;
		Texture2D fastIRTexture = null;
		if (this.GetRenderTargets() != null)
		{
			prefilteredTexture = this.prefilteredResolved[this.activeCameraIndex];
		}
		if (this.GetBackTargets() != null)
		{
			fastIRTexture = (this.model.IsDepthVideo ? this.depthTextures[this.activeCameraIndex] : this.irResolved[this.activeCameraIndex]);
		}
		// Without prefiltered textures the rendered image stands in for both sensor inputs of the
		// blend.
		if (prefilteredTexture == null)
		{
			prefilteredTexture = allRT;
			fastIRTexture = allRT;
		}
		Rectangle sourceImageRect = new Rectangle(0, 0, this.resolutionWidth, this.resolutionHeight);
		Rectangle renderAreaRect = new Rectangle(0, 0, this.blendEffect.GetWidth(), this.blendEffect.GetHeight()); 
		
		// Blends the source-resolution rect of the inputs into the blend effect's full output
		// area; the back buffer is rebound before returning.
		Texture2D result = this.blendEffect.BlendRegion(allRT, prefilteredTexture, fastIRTexture, renderAreaRect, sourceImageRect);
		this.model.GraphicsDevice.SetRenderTarget(0, null);
		return result;
	}
	
	public Texture2D RenderRandomPoses()
	{
		// Builds one grid's worth of poses, each bone rotated from the bind pose by random yaw,
		// pitch and roll in [0, 0.1) radians.
		AnimationFrame[] poses = new AnimationFrame[this.tileRows * this.tilesPerRow];
		System.Random random = new System.Random();
		for (int i = 0; i < poses.Length; i++)
		{
			poses[i] = new AnimationFrame();
			poses[i].pose = this.model.Character3D.CurrentPose.Clone();
			for (int j = 0; j < poses[i].pose.Rotations.Length; j++)
			{
				Quaternion rot = Quaternion.CreateFromYawPitchRoll(0.1f * (float)random.NextDouble(), 0.1f * (float)random.NextDouble(), 0.1f * (float)random.NextDouble());
				poses[i].pose.Rotations[j] = rot * this.model.Character3D.BindPose.Rotations[j];
				// Translation is reset to the bind pose and jittered by up to ±2.5 in X and Y; it
				// is reassigned for every bone, so only the last bone's values remain.
				poses[i].pose.Translation = this.model.Character3D.BindPose.Translation;
				poses[i].pose.Translation.X += 5f * (-0.5f + (float)random.NextDouble());
				poses[i].pose.Translation.Y += 5f * (-0.5f + (float)random.NextDouble());
			}
		}
		this.ComputeWeights(poses);
		this.model.GraphicsDevice.SetRenderTarget(0, null);
	
		// Returns the scene target texture after ComputeWeights, with the back buffer rebound.
		return this.sceneTarget.GetTexture();
	}

	public Texture2D GetTargetTexture()
	{
		return this.sceneTarget.GetTexture();
	}

	private Texture2D RenderPoses(AnimationFrame[] poses, int currentBatchLength)
	{
		return this.RenderPoses(poses, 0, currentBatchLength);
	}
	
	/// <summary>
	/// Runs the full setup used for scoring (sensor textures, scene state and pose upload), then
	/// draws one batch; the blur result is dropped, and the raw scene target is returned after
	/// being unbound so it can be read.
	/// </summary>
	private Texture2D RenderPoses(AnimationFrame[] poses, int startPoseIndex, int currentBatchLength)
	{
		Texture2D backgroundTexture = null;
		Texture2D foregroundTexture = null;
		if (this.GetRenderTargets() != null)
		{
			backgroundTexture = this.prefilteredResolved[this.activeCameraIndex];
		}
		if (this.GetBackTargets() != null)
		{
			foregroundTexture = (this.model.IsDepthVideo ? this.depthTextures[this.activeCameraIndex] : this.irResolved[this.activeCameraIndex]);
		}
		this.renderer.SetBackgroundTexture(backgroundTexture);
		this.renderer.SetForegroundTexture(foregroundTexture);
		this.PrepareScene();
		this.UploadPoses(poses);
		bool isUniformBatch = IsUniformBatch(poses);
		if (isUniformBatch)
		{
			this.RenderUniformBatch(poses, startPoseIndex, currentBatchLength);
		}
		else
		{
			this.RenderPerPoseBatch(poses, startPoseIndex, currentBatchLength);
		}
		this.model.GraphicsDevice.SetRenderTarget(0, null);
		return this.sceneTarget.GetTexture();
	}

	/// <summary>
	/// Scores one pose by averaging the top-left working-resolution tile of the scene target.
	/// </summary>
	public double ScoreSinglePose(AnimationFrame pose)
	{
		AnimationFrame[] poses = new AnimationFrame[1];
		poses[0] = pose;
		Texture2D allRT = this.RenderPoses(poses, 1);
		Rectangle rect = new Rectangle(0, 0, this.resolutionWidth, this.resolutionHeight);
		return this.ComputeMeanValue(rect, allRT);
	}

	/// <summary>
	/// Renders and reads back each pose separately; ScoreBatchedPoses does the same work one grid
	/// at a time.
	/// </summary>
	public double[] ScorePoses(AnimationFrame[] poses)
	{
		double[] errors = new double[poses.Length];
		for (int i = 0; i < errors.Length; i++)
		{
			errors[i] = this.ScoreSinglePose(poses[i]);
		}
		return errors;
	}
	
	public double[] ScoreBatchedPoses(AnimationFrame[] poses)
	{
		double[] errors = new double[poses.Length];
		// Here a batch is one tile grid, so only the first mask is filled, and its tiles are read
		// row by row.
		int batchSize = this.tilesPerRow * this.tileRows;
		int batchCount = (int)System.Math.Ceiling((double)((float)poses.Length / (float)batchSize));
		int batchStart = 0;
		
		for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
		{
			int currentBatchLength = poses.Length - batchStart;
			int evaluatedPosesInBatch = System.Math.Min(batchSize, currentBatchLength);
			Texture2D allRT = this.RenderPoses(poses, batchStart, evaluatedPosesInBatch);
			
			for (int j = 0; j < this.tileRows; j++)
			{
				for (int k = 0; k < this.tilesPerRow; k++)
				{
					if (batchStart < poses.Length)
					{
						// Tile (row j, column k) sits at (k * width, j * height); batchStart
						// advances for every tile, so after a short last batch of 2 in a 4x2 grid
						// only tiles 0 and 1 are read.
						Rectangle rect = new Rectangle(k * this.resolutionWidth, j * this.resolutionHeight, this.resolutionWidth, this.resolutionHeight);
						errors[batchStart] = this.ComputeMeanValue(rect, allRT);
					}
					batchStart++;
				}
			}
		}
		return errors;
	}

	/// <summary>
	/// Averages the red (X) component over rect. For Color targets each value is mapped as (R -
	/// neutralLevel) * 2, so R = 0.75 with neutralLevel 0.5 gives 0.5; float formats are averaged
	/// as is, and any other format throws NotSupportedException.
	/// </summary>
	private double ComputeMeanValue(Rectangle rect, Texture2D allRT)
	{
		float returnValue = 0.0f;
		int subimageSize = rect.Width * rect.Height;
		if (this.sceneTarget.Format == SurfaceFormat.Color)
		{
			Microsoft.Xna.Framework.Graphics.Color[] prefilteredRenderedRGBA = new Microsoft.Xna.Framework.Graphics.Color[subimageSize];
			allRT.GetData<Microsoft.Xna.Framework.Graphics.Color>(0, new Rectangle?(rect), prefilteredRenderedRGBA, 0, prefilteredRenderedRGBA.Length);

			for (int i = 0; i < prefilteredRenderedRGBA.Length; i++)
			{
				float color_R = prefilteredRenderedRGBA[i].ToVector4().X;
				returnValue += (color_R - this.neutralLevel) * 2f;
			}
			returnValue /= (float)prefilteredRenderedRGBA.Length;
		}
		else if (this.sceneTarget.Format == SurfaceFormat.HalfVector4)
		{
			HalfVector4[] prefilteredRenderedRGBA = new HalfVector4[subimageSize];
			allRT.GetData<HalfVector4>(0, new Rectangle?(rect), prefilteredRenderedRGBA, 0, prefilteredRenderedRGBA.Length);
			for (int i = 0; i < prefilteredRenderedRGBA.Length; i++)
			{				
				returnValue += prefilteredRenderedRGBA[i].ToVector4().X;
			}
			returnValue /= (float)prefilteredRenderedRGBA.Length;
		}
		else if (this.sceneTarget.Format == SurfaceFormat.Vector4)
		{
			Microsoft.Xna.Framework.Vector4[] prefilteredRenderedRGBA = new Microsoft.Xna.Framework.Vector4[subimageSize];
			allRT.GetData<Microsoft.Xna.Framework.Vector4>(0, new Rectangle?(rect), prefilteredRenderedRGBA, 0, prefilteredRenderedRGBA.Length);
			for (int i = 0; i < prefilteredRenderedRGBA.Length; i++)
			{				
				returnValue += prefilteredRenderedRGBA[i].X;
			}
			returnValue /= (float)prefilteredRenderedRGBA.Length;
		}
		else
		{
			throw new NotSupportedException();
		}

		return returnValue;
	}
	
	/// <summary>
	/// The rectangles come from the atlas renderer that stitches the weight target in UploadPoses.
	/// </summary>
	public Rectangle[] GetCameraRegions()
	{
		return this.atlasRenderer.ComputeRectangles();
	}
}
