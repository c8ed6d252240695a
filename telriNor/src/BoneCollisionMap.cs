/*
 * Uploads every bone collision segment of a character to the GPU and renders them for a batch of
 * pose samples. The constructor sizes the base target from the segment count and sampleCount. It
 * then packs each segment into two one-row Vector4 textures and binds them to the effect. Callers
 * set the four pose texture parameters first, then call Render, which writes the primary target
 * and outputTarget together.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class BoneCollisionMap : PostProcessEffect
{
    public RenderTarget2D outputTarget;
    public EffectParameter poseTextureParam;
    public EffectParameter poseTextureA;
    public EffectParameter poseTextureB;
    public EffectParameter poseTextureC;
    private EffectParameter scaleParam;
    private Vector4[] segmentStarts;
    private Vector4[] segmentEnds;
    private Texture2D startTexture;
    private Texture2D endTexture;
    private int segmentCount;
    private Character3D character;

    public BoneCollisionMap(GraphicsDevice device, Character3D character, int sampleCount)
        : base(device, StringLookup.LoadString(-1634237508), SurfaceFormat.Vector4, CountCollisionObjects(character), sampleCount)
    {
        // outputTarget copies the primary target's device, size, format and usage, so both can be
        // bound at once as render targets 0 and 1.
        this.outputTarget = new RenderTarget2D(
            this.GetTarget().GraphicsDevice,
            this.GetTarget().Width,
            this.GetTarget().Height,
            0,
            this.GetTarget().Format,
            this.GetTarget().RenderTargetUsage);
        this.character = character;
        // The width is read back from the target the base created from CountCollisionObjects. Both
        // loops walk bones and objects in the same order, so index never passes the array bounds.
        this.segmentCount = this.GetTarget().Width;
        this.segmentStarts = new Vector4[this.segmentCount];
        this.segmentEnds = new Vector4[this.segmentCount];

        int index = 0;
        for (int i = 0; i < character.Bones.Count; i++)
        {
            for (int j = 0; j < character.Bones[i].CollisionObjects.Count; j++)
            {
                // The number of segments per bone comes from CollisionObjects.Count, but their
                // shape comes from DefaultCollisionObjects. The start texel holds the start point,
                // with a coordinate derived from the bone's index in w; the end texel holds the
                // end point, with the radius in w.
                float boneCoordinate = PostProcessEffect.ToNormalized(character.Bones[i].Index, character.Bones.Count);
                float radius = character.Bones[i].DefaultCollisionObjects[j].Radius;
                this.segmentStarts[index] = new Vector4(character.Bones[i].DefaultCollisionObjects[j].StartPoint, boneCoordinate);
                this.segmentEnds[index] = new Vector4(character.Bones[i].DefaultCollisionObjects[j].EndPoint, radius);
                index++;
            }
        }

        this.startTexture = new Texture2D(device, this.segmentCount, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        this.endTexture = new Texture2D(device, this.segmentCount, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        this.startTexture.SetData<Vector4>(this.segmentStarts);
        this.endTexture.SetData<Vector4>(this.segmentEnds);

        this.effect.Parameters[StringLookup.LoadString(-1634237545)].SetValue(this.startTexture);
        this.effect.Parameters[StringLookup.LoadString(-1634237449)].SetValue(this.endTexture);
        this.poseTextureParam = this.effect.Parameters[StringLookup.LoadString(-1634237481)];
        this.poseTextureA = this.effect.Parameters[StringLookup.LoadString(-1634237911)];
        this.poseTextureB = this.effect.Parameters[StringLookup.LoadString(-1634237941)];
        this.poseTextureC = this.effect.Parameters[StringLookup.LoadString(-1634237843)];
        this.scaleParam = this.effect.Parameters[StringLookup.LoadString(-1634217405)];
    }

    /// <summary>
    /// Sums the collision object counts of all bones. For example, bones with 2, 0 and 1 objects
    /// give 3.
    /// </summary>
    private static int CountCollisionObjects(Character3D character)
    {
        int count = 0;
        for (int i = 0; i < character.Bones.Count; i++)
        {
            for (int j = 0; j < character.Bones[i].CollisionObjects.Count; j++)
            {
                count++;
            }
        }

        return count;
    }

    public void Render(int count)
    {
        this.scaleParam.SetValue(this.character.Scale);

        // The rectangle covers every segment column and the first count rows, so count must not
        // exceed the target height.
        Rectangle area = new Rectangle(0, 0, this.segmentCount, count);
        this.BindTarget();
        // The output target is attached after BindTarget and detached after RestoreTarget. Later
        // draws then no longer write into it.
        this.device.SetRenderTarget(1, this.outputTarget);
        this.sampler.DrawRegionWithEffect(this.effect, this.GetTarget().Width, this.GetTarget().Height, area, area);
        this.RestoreTarget();
        this.device.SetRenderTarget(1, null);
    }
}
