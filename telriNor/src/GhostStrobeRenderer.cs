/*
 * Draws a skinned character mesh with ImportedSkinEffect, passing per-bone skin matrices to the
 * shader through a texture. Load must run before any other member: it creates the effect, one
 * vertex buffer per mesh part, and the bone-sized arrays and texture that Draw fills. Each Draw
 * combines the inverse bind pose with the given pose, uploads the result, sets the camera from the
 * public world, view and projection fields, and draws each part with its own texture and cull
 * mode. Alpha, light position and ambient light go straight to effect parameters.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using telriNor.XnaIntegration;
using telriNor.Skinning;

public sealed class GhostStrobeRenderer
{
	private telriNor.CharacterAnimation.Character3D _character;
	private Bone[] _meshParts;
	private ImportedSkinEffect _skinEffect;
	private GraphicsDevice _graphicsDevice;
	private VertexBuffer[] _vertexBuffers;
	private VertexDeclaration _skinnedVertexDeclaration;

	private Matrix[] _bindPoseMatrices;
	private Matrix[] _absoluteBonePoses;
	private Matrix[] _skinTransforms;

	private Vector4[] _transformTextureData;
	private Texture2D _transformTexture;

	public Matrix worldMatrix = Matrix.Identity;
	public Matrix viewMatrix = Matrix.Identity;
	public Matrix projectionMatrix = Matrix.Identity;

	public GhostStrobeRenderer(telriNor.CharacterAnimation.Character3D character, Bone[] meshParts)
	{
		this._character = character;
		this._meshParts = meshParts;
	}

	/// <summary>
	/// Valid only after Load, since _skinEffect is created there.
	/// </summary>
	public float GetAlpha()
	{
		return _skinEffect.Alpha.GetValue();
	}

	public void SetAlpha(float v)
	{
		_skinEffect.Alpha.SetValue(v);
	}

	public Vector3 GetLightPosition()
	{
		return _skinEffect.LightPosition.GetValue();
	}

	public void SetLightPosition(Vector3 v)
	{
		_skinEffect.LightPosition.SetValue(v);
	}

	public float GetAmbientLight()
	{
		// Ambient light is stored as a grey color, so the red channel stands for the level; going
		// through Color clamps it to 0..1 and rounds it to byte precision, so 0.5 reads back only
		// approximately.
		return _skinEffect.AmbientLightColor.GetColor().ToVector4().X;
	}

	public void SetAmbientLight(float v)
	{
		_skinEffect.AmbientLightColor.SetColor(new Color(new Vector4(v, v, v, 1f)));
	}

	public void Load(ContentManager contentManager)
	{
		_skinEffect = new ImportedSkinEffect(contentManager.Load<Effect>(@"Effects/ImportedSkin"));
		_graphicsDevice = _skinEffect.GraphicsDevice;

		SetAmbientLight(0.5f);

		// Default camera four units back on z looking at the origin, 4:3 aspect, clip range 0.1 to
		// 100; this replaces any matrices set before Load.
		viewMatrix = Matrix.CreateLookAt(new Vector3(0, 0, -4), Vector3.Zero, Vector3.Up);
		projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 4f / 3f, .1f, 100);

		_skinnedVertexDeclaration = new VertexDeclaration(_graphicsDevice, telriNor.CharacterAnimation.ImportedSkinnedVertex.VertexElements);
		_vertexBuffers = new VertexBuffer[_meshParts.Length];
		for (int i = 0; i < _meshParts.Length; i++)
		{
			// Buffer size is vertex count times the vertex stride.
			_vertexBuffers[i] = new VertexBuffer(_graphicsDevice, _meshParts[i].ImportedVertices.Length * telriNor.CharacterAnimation.ImportedSkinnedVertex.SizeInBytes, BufferUsage.WriteOnly);
			_vertexBuffers[i].SetData(_meshParts[i].ImportedVertices);
		}

		_skinEffect.BonesCount.SetValue(_character.Bones.Count);
		_absoluteBonePoses = new Matrix[_character.Bones.Count];
		_skinTransforms = new Matrix[_character.Bones.Count];
		// Four Vector4 rows per bone: the texture is 4 texels wide and one texel row tall per
		// bone.
		_transformTextureData = new Vector4[_skinTransforms.Length * 4];
		_transformTexture = new Texture2D(_graphicsDevice, 4, _skinTransforms.Length, 1, TextureUsage.None, SurfaceFormat.Vector4);
	}

	private void CalculateBindPoseBoneMatrices()
	{
		// Inverting the absolute bind pose gives matrices that take a vertex from bind space back
		// into bone space.
		Matrix[] bindPoseMatrices = _character.ToAbsolutePose(_character.BindPose);

		_bindPoseMatrices = new Matrix[bindPoseMatrices.Length];
		for (int i = 0; i < _bindPoseMatrices.Length; i++)
		{
			_bindPoseMatrices[i] = Matrix.Invert(bindPoseMatrices[i]);
		}
	}

	internal void Draw(telriNor.CharacterAnimation.Pose3D pose)
	{
		CalculateBindPoseBoneMatrices();
		_character.CopyAbsoluteBoneTransformsTo(pose, _absoluteBonePoses);
		for (int i = 0; i < _absoluteBonePoses.Length; i++)
		{
			// With XNA's row vectors, a vertex first undoes its bind transform and then follows
			// the current pose.
			_skinTransforms[i] = _bindPoseMatrices[i] * _absoluteBonePoses[i];
			// Bone i's rows land at offset i*4, which is texture row i.
			PostProcessEffect.CopyMatrixRows(_skinTransforms[i], _transformTextureData, i * 4);
		}

		// workaround, see: http://forums.xna.com/forums/t/19147.aspx
		XnaBitmapConverter.UnbindAllTextures(_graphicsDevice);

		// Must follow the unbinding above, since this texture may still be bound from the previous
		// Draw.
		_transformTexture.SetData(_transformTextureData);

		_skinEffect.CharacterScale.SetValue(_character.Scale);
		_skinEffect.TransformsTexture.SetTexture(_transformTexture);
		// The inverse transpose keeps normals correct when the world matrix scales unevenly.
		_skinEffect.WorldInverseTranspose.SetMatrix(Matrix.Transpose(Matrix.Invert(worldMatrix)));
		_skinEffect.WorldViewProjection.SetMatrix(worldMatrix * viewMatrix * projectionMatrix);

		_graphicsDevice.VertexDeclaration = _skinnedVertexDeclaration;
		for (int i = 0; i < _meshParts.Length; i++)
		{
			var part = _meshParts[i];
			_skinEffect.MaterialTexture.SetTexture(part.Texture);
			_graphicsDevice.Vertices[0].SetSource(_vertexBuffers[i], 0, telriNor.CharacterAnimation.ImportedSkinnedVertex.SizeInBytes);
			// SaveState restores render state at End, so each part's CullMode change does not
			// carry over to later drawing.
			_skinEffect.Begin(SaveStateMode.SaveState);
			_graphicsDevice.RenderState.CullMode = part.CullMode;
			_skinEffect.CurrentTechnique.Passes[0].Begin();
			// Non-indexed triangle list: 300 vertices draw 100 triangles, and any vertices past a
			// multiple of three go undrawn.
			_graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, part.ImportedVertices.Length / 3);
			_skinEffect.CurrentTechnique.Passes[0].End();
			_skinEffect.End();
		}

		_graphicsDevice.Vertices[0].SetSource(null, 0, 0);
	}
}
