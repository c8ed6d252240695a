/*
 * Scores frames by capsule collisions on the GPU. The constructor allocates a zeroed 68x256
 * Vector4 capsule texture and a 34x256 single-channel render pass, then BuildCollisionMatrix
 * counts capsules over all bones and marks which capsule pairs are tested. ComputeCollisions
 * transforms each bone's capsules by every frame's cached bone matrices, packs them one frame per
 * texture row, renders the pass and adds column 0 of the result to the caller's array, one value
 * per frame. ComputeCollisionResults packs frames the same way but renders through a separate
 * effect and returns one Vector4 per capsule per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.CharacterAnimation;
using telriNor.CharacterAnimation.Collision;
using Microsoft.Xna.Framework;

public class GpuCollisionSolver : EnergyFunctionBase
{
	protected CharacterModel Scene;
	protected double[] Buffer;
	protected TiledRenderPass Projection;
	protected Texture2D CapsuleData;
	protected Texture2D CollisionMatrix;
	protected int CapsuleCount;
	protected Capsule[] Capsules;
	public float[] CollisionWeights;
	protected string EffectName = StringLookup.LoadString(-1634227185);
	private Texture2D[] renderTargets;
	private Texture2D[] backTargets;

	public GpuCollisionSolver()
	{
	}

	public GpuCollisionSolver(CharacterModel model)
	{
		this.Scene = model;
		this.Buffer = new double[1];
		// Two texels per capsule and one row per frame, so a batch holds at most 34 capsules and
		// 256 frames.
		this.CapsuleData = new Texture2D(model.GraphicsDevice, 68, 256, 1, TextureUsage.None, SurfaceFormat.Vector4);
		Vector4[] array = new Vector4[17408];
		for (int i = 0; i < 17408; i++)
		{
			array[i] = new Vector4(0f, 0f, 0f, 0f);
		}
		this.CapsuleData.SetData<Vector4>(array);
		this.Projection = new TiledRenderPass(model.GraphicsDevice, this.EffectName, SurfaceFormat.Single, 34, 256);
		this.CapsuleCount = 0;
		this.BuildCollisionMatrix();
	}

	public override Texture2D[] GetRenderTargets()
	{
		return this.renderTargets;
	}

	public override void SetRenderTargets(Texture2D[] targets)
	{
		this.renderTargets = targets;
	}

	public override Texture2D[] GetBackTargets()
	{
		return this.backTargets;
	}

	public override void SetBackTargets(Texture2D[] targets)
	{
		this.backTargets = targets;
	}

	public override Texture2D GetOutputTexture()
	{
		return null;
	}

	public void BuildCollisionMatrix()
	{
		// Adds to CapsuleCount rather than resetting it, so it must be zero before this runs, as
		// the constructor ensures.
		int[] array = new int[this.Scene.Character3D.Bones.Count];
		for (int i = 0; i < this.Scene.Character3D.Bones.Count; i++)
		{
			Bone3D bone3D = this.Scene.Character3D.Bones[i];
			// Offsets are stored by list position but read back by Bone3D.Index, so each bone's
			// Index must equal its place in Bones; e.g. bones with 2, 0 and 3 capsules get offsets
			// 0, 2, 2 and CapsuleCount 5.
			array[i] = this.CapsuleCount;
			this.CapsuleCount += bone3D.CollisionObjects.Count;
		}
		this.Capsules = new Capsule[this.CapsuleCount];
		this.CollisionWeights = new float[this.CapsuleCount * this.CapsuleCount];
		for (int j = 0; j < this.Scene.Character3D.Bones.Count; j++)
		{
			Bone3D bone3D2 = this.Scene.Character3D.Bones[j];
			// Collects the partner bones listed with this bone as the key of a collision pair;
			// pairs naming it only as the value are handled when the partner is the outer bone.
			List<Bone3D> list = new List<Bone3D>();
			for (int k = 0; k < this.Scene.Character3D.Collisions.Count; k++)
			{
				KeyValuePair<Bone3D, Bone3D> keyValuePair = this.Scene.Character3D.Collisions[k];
				if (keyValuePair.Key.Index == bone3D2.Index)
				{
					list.Add(keyValuePair.Value);
				}
			}
			for (int l = 0; l < bone3D2.CollisionObjects.Count; l++)
			{
				int num = array[bone3D2.Index] + l;
				for (int m = 0; m < list.Count; m++)
				{
					Bone3D bone3D3 = list[m];
					for (int n = 0; n < bone3D3.CollisionObjects.Count; n++)
					{
						int num2 = array[bone3D3.Index] + n;
						// Row is the partner's capsule and column this bone's capsule, so each
						// listed pair marks only one orientation; unmarked entries stay 0.
						this.CollisionWeights[num2 * this.CapsuleCount + num] = 65535f;
					}
				}
			}
		}
		this.CollisionMatrix = new Texture2D(this.Scene.GraphicsDevice, this.CapsuleCount, this.CapsuleCount, 1, TextureUsage.None, SurfaceFormat.Single);
		this.CollisionMatrix.SetData<float>(this.CollisionWeights);
	}

	public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
	{
		// Texel layout is frame-major: frame i, capsule l sits at i*CapsuleCount*2 + l*2 (start
		// point) and the next slot (end point), each with the radius in W; e.g. with 5 capsules,
		// frame 1, capsule 3 uses 16 and 17.
		Vector4[] capsuleTexels = new Vector4[this.CapsuleCount * 2 * frames.Length];
		for (int i = 0; i < frames.Length; i++)
		{
			int num = 0;
			for (int j = 0; j < this.Scene.Character3D.Bones.Count; j++)
			{
				Bone3D bone3D = this.Scene.Character3D.Bones[j];
				for (int k = 0; k < bone3D.CollisionObjects.Count; k++)
				{
					// Fills Capsules in the same bone-then-capsule order BuildCollisionMatrix used
					// for its offsets, so matrix indices match texel indices.
					this.Capsules[num++] = Capsule.Transform(bone3D.CollisionObjects[k], frames[i].matrixCache[bone3D.Index]);
				}
			}
			for (int l = 0; l < this.CapsuleCount; l++)
			{
				capsuleTexels[i * this.CapsuleCount * 2 + l * 2] = new Vector4(this.Capsules[l].StartPoint, this.Capsules[l].Radius);
				capsuleTexels[i * this.CapsuleCount * 2 + l * 2 + 1] = new Vector4(this.Capsules[l].EndPoint, this.Capsules[l].Radius);
			}
		}
		Rectangle rectangle = new Rectangle(0, 0, this.CapsuleCount * 2, frames.Length);
		// XNA refuses SetData on a texture still bound to the device, so sampler 0 is cleared
		// first.
		this.Scene.GraphicsDevice.Textures[0] = null;
		// The rectangle width equals the row stride of capsuleTexels, so rows pack without gaps.
		this.CapsuleData.SetData<Vector4>(0, rectangle, capsuleTexels, 0, capsuleTexels.Length, SetDataOptions.Discard);
		this.Projection.RenderWithTextures(this.CapsuleData, this.CollisionMatrix, this.CapsuleCount);
		// Adds into results rather than overwriting them.
		this.ApplyCorrections(results);
	}

	public Vector4[] ComputeCollisionResults(AnimationFrame[] array)
	{
		// This replaces the shared CapsuleData texture and builds a separate effect on each call,
		// disposed once its results are read back.
		if (this.CapsuleData != null)
		{
			this.CapsuleData.Dispose();
		}
		this.CapsuleData = new Texture2D(this.Scene.GraphicsDevice, 68, 256, 1, TextureUsage.None, SurfaceFormat.Vector4);
		TextureBlendEffect2 blendEffect = new TextureBlendEffect2(this.Scene.GraphicsDevice, this.EffectName, SurfaceFormat.Vector4, 34, 256);
		Vector4[] array2 = new Vector4[this.CapsuleCount * 2 * array.Length];
		for (int i = 0; i < array.Length; i++)
		{
			int num = 0;
			for (int j = 0; j < this.Scene.Character3D.Bones.Count; j++)
			{
				Bone3D bone3D = this.Scene.Character3D.Bones[j];
				for (int k = 0; k < bone3D.CollisionObjects.Count; k++)
				{
					this.Capsules[num++] = Capsule.Transform(bone3D.CollisionObjects[k], array[i].matrixCache[bone3D.Index]);
				}
			}
			for (int l = 0; l < this.CapsuleCount; l++)
			{
				array2[i * this.CapsuleCount * 2 + l * 2] = new Vector4(this.Capsules[l].StartPoint, this.Capsules[l].Radius);
				array2[i * this.CapsuleCount * 2 + l * 2 + 1] = new Vector4(this.Capsules[l].EndPoint, this.Capsules[l].Radius);
			}
		}
		Rectangle rectangle = new Rectangle(0, 0, this.CapsuleCount * 2, array.Length);
		this.Scene.GraphicsDevice.Textures[0] = null;
		this.CapsuleData.SetData<Vector4>(0, rectangle, array2, 0, array2.Length, SetDataOptions.Discard);
		// The capsule-count parameter is set only if the effect declares it.
		EffectParameter effectParameter = blendEffect.GetEffect().Parameters[StringLookup.LoadString(-1634235070)];
		if (effectParameter != null)
		{
			effectParameter.SetValue(this.CapsuleCount);
		}
		blendEffect.ApplyTextures(this.CapsuleData, this.CollisionMatrix);
		Vector4[] array3 = new Vector4[this.CapsuleCount * array.Length];
		// Unbinds the render target so its texture can be read back.
		this.Scene.GraphicsDevice.SetRenderTarget(0, null);
		Rectangle rectangle2 = new Rectangle(0, 0, this.CapsuleCount, array.Length);
		// Reads one Vector4 per capsule for each frame row, from the left CapsuleCount columns.
		blendEffect.GetTarget().GetTexture().GetData<Vector4>(0, rectangle2, array3, 0, array3.Length);
		blendEffect.Dispose();
		return array3;
	}

	public void ApplyCorrections(double[] array)
	{
		// The readback type must match the target's surface format; anything other than
		// HalfVector4 is read as float.
		if (this.Projection.GetTarget().Format == SurfaceFormat.HalfVector4)
		{
			this.ApplyHalfPrecisionCorrections(array);
		}
		else
		{
			this.ApplyFloatCorrections(array);
		}
		EnergyFunctionBase.Discard(array);
	}

	public void ApplyHalfPrecisionCorrections(double[] array)
	{
		HalfVector4[] values = new HalfVector4[array.Length];
		this.Scene.GraphicsDevice.SetRenderTarget(0, null);
		// Reads column 0, one row per frame, and adds only the X channel.
		this.Projection.GetTarget().GetTexture().GetData<HalfVector4>(0, new Rectangle(0, 0, 1, values.Length), values, 0, values.Length);
		for (int i = 0; i < array.Length; i++)
		{
			array[i] += (double)values[i].ToVector4().X;
		}
	}

	public void ApplyFloatCorrections(double[] array)
	{
		float[] array2 = new float[array.Length];
		this.Scene.GraphicsDevice.SetRenderTarget(0, null);
		// Reads column 0, one row per frame, and adds each value to the existing entry.
		this.Projection.GetTarget().GetTexture().GetData<float>(0, new Rectangle(0, 0, 1, array2.Length), array2, 0, array2.Length);
		for (int i = 0; i < array.Length; i++)
		{
			array[i] += (double)array2[i];
		}
	}
}
