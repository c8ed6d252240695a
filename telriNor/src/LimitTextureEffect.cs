/*
 * Packs the start points of the first objectCount default collision objects of each bone into a
 * one-row Vector4 texture and binds it to the effect once, at construction. Each RenderToTexture
 * refreshes the character scale and draws a region cameraCount wide and height tall into the
 * effect's target, restoring the previous target afterwards.
 */
using System;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


public  sealed class LimitTextureEffect : PostProcessEffect
{
	public LimitTextureEffect( CharacterModel model, int objectCount ) : base( model.GraphicsDevice, StringLookup.LoadString(-1634237508), SurfaceFormat.Vector4, model.Cameras.Count, objectCount )
	{
		character = model.Character3D;
		cameraCount = model.Cameras.Count;
		// One texel per bone and object, bone by bone; with 20 bones and 2 objects the texture is
		// 40 wide and bone 3's second object lands at 7.
		collisionData = new Vector4[ character.Bones.Count * objectCount ];
		int index = 0;
		int boneIndex = 0;
		while ( boneIndex < character.Bones.Count )
		{
			int objectIndex = 0;
			while ( objectIndex < objectCount )
			{
				float normalizedIndex = PostProcessEffect.ToNormalized( character.Bones[ boneIndex ].Index, character.Bones.Count );
				// xyz holds the object's StartPoint and w the bone index normalized by bone count; entries
				// go bone by bone.
				Vector4 point = new  Vector4( character.Bones[ boneIndex ].DefaultCollisionObjects[ objectIndex ].StartPoint, normalizedIndex );
				collisionData[ index ] = point;
				index++;
				objectIndex++;
			}
			boneIndex++;
		}
		collisionTexture = new  Texture2D( device, collisionData.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4 );
		collisionTexture.SetData<Vector4>( collisionData );
		effect.Parameters[ StringLookup.LoadString(-1634237545) ].SetValue( collisionTexture );
		limitParameter = effect.Parameters[ StringLookup.LoadString(-1634237843) ];
		scaleParameter = effect.Parameters[ StringLookup.LoadString(-1634217405) ];
	}

	public void RenderToTexture( int height )
	{
		// Read on every call, so scale changes between renders reach the shader.
		scaleParameter.SetValue( character.Scale );
		int x = 0;
		int y = 0;
		Rectangle rectangle = new  Rectangle( x, y, cameraCount, height );
		BindTarget();
		sampler.DrawRegionWithEffect( effect, GetTarget().Width, GetTarget().Height, rectangle, rectangle );
		RestoreTarget();
	}

	/// <summary>
	/// Looked up but never set here; the shader uses whatever value was last assigned through this
	/// public field.
	/// </summary>
	public Microsoft.Xna.Framework.Graphics.EffectParameter limitParameter;

	private Microsoft.Xna.Framework.Graphics.EffectParameter scaleParameter;

	private Vector4[] collisionData;

	private Texture2D collisionTexture;

	private int cameraCount;

	private telriNor.CharacterAnimation.Character3D character;
}
