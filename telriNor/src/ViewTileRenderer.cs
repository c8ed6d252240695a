/*
 * Renders many poses per camera view by packing them into a tile grid four times over, once per
 * colour channel, then sums each grid into a shared accumulation target that the projector
 * combines with the pose batch texture. PrepareCharacters drives the passes per view, choosing a
 * shared instanced pass when all frames' poses are empty and otherwise a per-frame pass that draws
 * poses one by one with each frame's own cameras and appearance. OnPrepare builds a one-texel-wide
 * texture mapping each accumulation row and channel back to a pose index.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class ViewTileRenderer : ProjectorBase
{
	private readonly int batchSize;
	private readonly int batchCount;
	private readonly ScreenSpaceTileRenderer tileRenderer;
	private readonly ColorWriteChannels[] channelMasks;

	/// <summary>
	/// Each view draws four batches of Columns*Rows poses at once, one per colour channel; every
	/// view and pass sums into its own Columns*Rows rows of the tile renderer.
	/// </summary>
	public ViewTileRenderer(CharacterModel model, int renderSize, bool useAlternateTechniques, int poseCount, string[] names)
		: base(model, renderSize, useAlternateTechniques, poseCount, names)
	{
		channelMasks = new ColorWriteChannels[] { ColorWriteChannels.Red, ColorWriteChannels.Green, ColorWriteChannels.Blue, ColorWriteChannels.Alpha };
		batchSize = Columns * Rows * channelMasks.Length;
		// With a 2 by 2 grid, batchSize is 16, so 100 poses need ceil(100 / 16) = 7 batches.
		batchCount = (int)Math.Ceiling((double)poseCount / batchSize);
		// One accumulation row per grid slot, per batch, per view: 2 views then give 2 * 7 * 4 =
		// 56 rows.
		tileRenderer = new ScreenSpaceTileRenderer(model.GraphicsDevice, "TileSum", CameraViews.Count * batchCount * Columns * Rows, SurfaceFormat.Vector4, TileSumPass.GetWidth(), TileSumPass.GetHeight(), 1);
	}

	protected override SurfaceFormat GetFormat(int index)
	{
		if (scene.IsDepthVideo)
		{
			return SurfaceFormat.HalfVector4;
		}
		return SurfaceFormat.Color;
	}
	/// <summary>
	/// For every listed count above 1, columns times rows is a quarter of the count (128 gives 8 by
	/// 4 = 32), so four channel grids hold exactly count poses; counts not listed throw.
	/// </summary>
	protected override int GetTileColumns(int count)
	{
		switch (count)
		{
			case 1:
			{
				return 1;
			}
			case 16:
			{
				return 2;
			}
			case 32:
			{
				return 4;
			}
			case 64:
			{
				return 4;
			}
			case 128:
			{
				return 8;
			}
			case 256:
			{
				return 8;
			}
			case 512:
			{
				return 16;
			}
		}
		throw new ArgumentOutOfRangeException("count");
	}
	protected override int GetTileRows(int count)
	{
		switch (count)
		{
			case 1:
			{
				return 1;
			}
			case 16:
			{
				return 2;
			}
			case 32:
			{
				return 2;
			}
			case 64:
			{
				return 4;
			}
			case 128:
			{
				return 4;
			}
			case 256:
			{
				return 8;
			}
			case 512:
			{
				return 8;
			}
		}
		throw new ArgumentOutOfRangeException("count");
	}
	protected override void PrepareCharacters(AnimationFrame[] frames, ContactMapRenderer contactRenderer)
	{
		bool allEmpty = ProjectorBase.AllPosesEmpty(frames);
		if (allEmpty)
		{
			RenderCharacters(frames);
		}
		else
		{
			RenderCharactersQueued(frames);
		}
		// Passes cover only frames.Length, which may be fewer than the poseCount that sized
		// batchCount.
		int passCount = (int)Math.Ceiling(frames.Length / (float)(batchSize));
		int view = 0;
		while (view < CameraViews.Count)
		{
			BindTextures(view);
			int pass = 0;
			while (pass < passCount)
			{
				int first = batchSize * pass;
				int count = Math.Min(batchSize, frames.Length - first);
				RenderTarget2D target = null;
				if (allEmpty)
				{
					target = RenderSharedPass(view, frames, first, count);
				}
				else
				{
					target = RenderPerFramePass(view, frames, first, count);
				}
				// Each view owns batchCount grids of rows and each pass one grid within it; with a
				// 4-slot grid and 7 batches, view 1 pass 2 starts at row 28 + 8 = 36.
				int viewOffset = Columns * Rows * batchCount * view;
				int tileOffset = viewOffset + Columns * Rows * pass;
				// The accumulation target is reset once, before the first tile, so every view and
				// pass adds into the same result.
				if (view == 0 && pass == 0)
				{
					tileRenderer.Reset();
				}
				tileRenderer.DrawTile((TextureSurface)target, tileOffset);
				pass = pass + 1;
			}
			view = view + 1;
		}
		// Contact poses are drawn before the projector runs, and the contact result is copied into
		// the projector target afterwards.
		if (contactRenderer != null)
		{
			contactRenderer.RenderPoses(frames.Length, GetPoseBatch());
		}
		Texture2D poseTexture = renderer.batchSkinning.AbsPoseBatch.GetTarget().GetTexture();
		Texture2D tileTexture = tileRenderer.GetTarget().GetTexture();
		projector.RenderWeights(poseTexture, tileTexture);
		if (contactRenderer != null)
		{
			contactRenderer.CopyResult(GetProjectorTarget());
		}
	}
	 private RenderTarget2D RenderSharedPass(int view, AnimationFrame[] frames, int first, int count)
	{
		SetupRenderTarget();
		scene.GraphicsDevice.Clear(ClearColor);
		renderer.BeginCameraPass(CameraViews[view].View, CameraViews[view].Projection, CameraViews[view].Position, CameraViews[view].Direction, view, CameraViews.Count);

		int channel = 0;
		while (channel < channelMasks.Length)
		{
			// Poses left for this channel: count 10 with a 4-slot grid gives 4, 4, 2 and then a
			// negative value, so the last channel is skipped.
			int channelCount = Math.Min(Rows * Columns, count - channel * Rows * Columns);
			if (channelCount > 0)
			{
				scene.GraphicsDevice.RenderState.ColorWriteChannels = channelMasks[channel];
				if (channel > 0)
				{
					// Later channels keep the colour written by earlier ones, which the write mask
					// leaves alone, but get a fresh depth buffer so earlier channels' depth does
					// not reject their pixels.
					scene.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1, 0);
				}
				int start = first + channel * Rows * Columns;
				renderer.DrawInstances(start, channelCount);
			}
			channel = channel + 1;
		}
		renderer.EndPass();
		// The write mask and depth state are reset before the tile sum reads the output target.
		scene.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
		scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
		scene.GraphicsDevice.DepthStencilBuffer = null;
		int tileCount = Math.Min(count, Rows * Columns);
		return TileSumPass.RenderPrimaryPass((TextureSurface)OutputTarget, tileCount);
	}
	 private RenderTarget2D RenderPerFramePass(int view, AnimationFrame[] frames, int first, int count)
	{
		SetupRenderTarget();

		// Only colour is cleared here; depth is cleared per channel below.
		scene.GraphicsDevice.Clear(ClearOptions.Target, ClearColor, 1, 0);

		int channel = 0;
		while (channel < channelMasks.Length)
		{
			scene.GraphicsDevice.RenderState.ColorWriteChannels = channelMasks[channel];
			scene.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.TransparentBlack, 1, 0);
			int channelStart = first + channel * Rows * Columns;
			int row = 0;
			while (row < Rows)
			{
				int rowStart = channelStart + row * Columns;
				int column = 0;
				while (column < Columns)
				{
					int index = rowStart + column;
					// Slots beyond the last pose of this pass keep the clear colour.
					if (index < first + count)
					{
						if (frames[index].cameras != null)
						{
							frames[index].cameras[view].CopyTo(CameraViews[view]);
						}
						if (frames[index].appearance != null)
						{
							renderer.ApplyAppearance(frames[index].appearance);
							renderer.RenderShadowPass();
						}

						telriNor.Optics.Camera camera = CameraViews[view];
						SetupRenderTarget();
						scene.GraphicsDevice.RenderState.ColorWriteChannels = channelMasks[channel];
						renderer.BeginCameraPass(camera.View, camera.Projection, camera.Position, camera.Direction, view, CameraViews.Count);
						renderer.DrawInstances(index, 1);
						renderer.EndPass();
					}
					column = column + 1;
				}
				row = row + 1;
			}
			channel = channel + 1;
		}
		scene.GraphicsDevice.RenderState.ColorWriteChannels = ColorWriteChannels.All;
		scene.GraphicsDevice.RenderState.DepthBufferEnable = false;
		scene.GraphicsDevice.DepthStencilBuffer = null;

		int tileCount = Math.Min(count, Rows * Columns);
		return TileSumPass.RenderPrimaryPass((TextureSurface)OutputTarget, tileCount);
	}
	public override void OnPrepare()
	{
		int[,] indices = new int[channelMasks.Length, tileRenderer.GetTarget().Height];
		int batch = 0;
		while (batch < batchCount)
		{
			int channel = 0;
			while (channel < channelMasks.Length)
			{
				int slot = 0;
				while (slot < Rows * Columns)
				{
					// Row within the first view's block and the pose it holds: grid 4, batch 1,
					// channel 2, slot 3 gives row 7 and pose 16 + 8 + 3 = 27.
					int row = Rows * Columns * batch + slot;
					int poseIndex = batchSize * batch + (Rows * Columns) * channel + slot;
					indices[channel, row] = poseIndex;
					slot = slot + 1;
				}
				channel = channel + 1;
			}
			batch = batch + 1;
		}

		int rowsPerCamera = batchCount * Columns * Rows;
		int targetRow = 0;
		int cameraIndex = 0;
		// Each camera's block of rows receives the same pose indices as the first block, matching
		// the per-view row layout used by PrepareCharacters.
		while (cameraIndex < scene.Cameras.Count)
		{
			int sourceRow = 0;
			while (sourceRow < rowsPerCamera)
			{
				int channel = 0;
				while (channel < channelMasks.Length)
				{
					indices[channel, targetRow] = indices[channel, sourceRow];
					channel = channel + 1;
				}
				targetRow = targetRow + 1;
				sourceRow = sourceRow + 1;
			}
			cameraIndex = cameraIndex + 1;
		}

		Vector4[] indexData = new Vector4[tileRenderer.GetTarget().Height];
		int i = 0;
		while (i < indexData.Length)
		{
			// The four channels of a row become the X, Y, Z and W of one texel.
			indexData[i].X = indices[0, i];
			indexData[i].Y = indices[1, i];
			indexData[i].Z = indices[2, i];
			indexData[i].W = indices[3, i];
			i = i + 1;
		}

		Texture2D indexTexture = new Texture2D(scene.GraphicsDevice, 1, indexData.Length, 1, TextureUsage.None, SurfaceFormat.Vector4);
		indexTexture.SetData(indexData);

		Texture2D poseTexture = renderer.batchSkinning.AbsPoseBatch.GetTarget().GetTexture();
		Texture2D resultTexture = projector.RenderWithTechnique(poseTexture, indexTexture);

		float[] results = new float[PoseCount];
		resultTexture.GetData(results);
	}
	protected override Vector4 GetLightPosition()
	{
		return Offsets[0];
	}
	protected override Texture2D RenderCameraBatch(int view, AnimationFrame[] frames, int first, int count)
	{
		BindTextures(view);
		UpdateEffects();
		renderer.ApplyPoses(frames);

		bool allEmpty = ProjectorBase.AllPosesEmpty(frames);
		if (allEmpty)
		{
			RenderCharacters(frames);
			RenderSharedPass(view, frames, first, count);
		}
		else
		{
			RenderCharactersQueued(frames);
			RenderPerFramePass(view, frames, first, count);
		}

		// Render target 0 is unbound before the output texture is read.
		scene.GraphicsDevice.SetRenderTarget(0, null);
		return OutputTarget.GetTexture();
	}
	protected override float MeasureSampleUv(Vector2 sample, int index)
	{
		// Only the X component is taken as the measured value.
		return sample.X;
	}
	protected override float MeasureSample(Vector4 sample, int index)
	{
		return sample.X;
	}
}
