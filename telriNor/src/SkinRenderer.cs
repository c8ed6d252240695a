/*
 * Skins a character's mesh on the GPU through a post-process pass whose target is one texel per
 * vertex. The constructor uploads per-vertex position, normal, blend weight and blend index
 * textures once, since they do not change. Each RenderSkin call recomputes bone matrices from the
 * character's bones and packs each skin matrix into one row of a four-texel-wide bones texture and
 * each bone's morph into a morph texture. It then runs the effect with renderTarget bound as a
 * second output beside the base target. UpdateBoneTransforms reads parent entries from the arrays
 * it is filling, so each bone's parent must come earlier in the bone list.
 */
using telriNor.CharacterAnimation;
using telriNor.Skinning;
using telriNor.XnaIntegration;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

public sealed class SkinRenderer : PostProcessEffect
{
    private Character3D character;
    private ModelSkinner skinner;
    private Vector4[] positions;
    private Texture2D positionTexture;
    private Vector4[] normals;
    private Texture2D normalTexture;
    private HalfVector4[] blendWeights;
    private Texture2D blendWeightTexture;
    private HalfVector4[] blendIndices;
    private Texture2D blendIndexTexture;
    private Texture2D sourceTexture;
    private EffectParameter morphParameter;
    private Texture2D morphTexture;
    private Vector4[] morphs;
    private Matrix[] defaultOffsets;
    private Matrix[] bindTransforms;
    private Matrix[] inverseBindTransforms;
    private Matrix[] localTransforms;
    private Matrix[] absoluteTransforms;
    private Matrix[] skinTransforms;
    private Vector4[] skinRows;
    private EffectParameter bonesParameter;
    private Texture2D bonesTexture;
    public readonly RenderTarget2D renderTarget;

    public SkinRenderer(GraphicsDevice graphicsDevice, Character3D character, ModelSkinner skinner)
        : base(graphicsDevice, StringLookup.LoadString(-1634253653), SurfaceFormat.Vector4, skinner.GetVertexCount(), 1)
    {
        this.character = character;
        this.skinner = skinner;
        // The effect receives the bone count.
        effect.Parameters[StringLookup.LoadString(-1634253640)].SetValue(character.Bones.Count);
        SkinnedVertex[] vertices = skinner.BuildSkinnedVertices();
        blendWeights = new HalfVector4[vertices.Length];
        blendIndices = new HalfVector4[vertices.Length];
        positionTexture = new Texture2D(graphicsDevice, vertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        normalTexture = new Texture2D(graphicsDevice, vertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        blendWeightTexture = new Texture2D(graphicsDevice, vertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.HalfVector4);
        blendIndexTexture = new Texture2D(graphicsDevice, vertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.HalfVector4);
        for (int i = 0; i < vertices.Length; i++)
        {
            blendWeights[i] = vertices[i].BlendWeight;
            // Indices are stored as half floats, which hold integers exactly up to 2048.
            blendIndices[i] = new HalfVector4(vertices[i].BlendIdices.ToVector4());
        }
        blendWeightTexture.SetData(blendWeights);
        blendIndexTexture.SetData(blendIndices);
        positions = new Vector4[vertices.Length];
        normals = new Vector4[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // w is 1 for positions and 0 for normals, so a bone matrix's translation moves
            // positions but not normals.
            positions[i] = new Vector4(vertices[i].Position, 1f);
            normals[i] = new Vector4(vertices[i].Normal, 0f);
        }
        positionTexture.SetData(positions);
        normalTexture.SetData(normals);
        // renderTarget copies the base target's size, format and multisampling, since RenderSkin
        // binds both together.
        renderTarget = new RenderTarget2D(graphicsDevice, GetTarget().Width, GetTarget().Height, 1, SurfaceFormat.Vector4, GetTarget().MultiSampleType, GetTarget().MultiSampleQuality, RenderTargetUsage.PreserveContents);
        // A Color texture as wide as the vertex textures; it is the source handed to
        // ProcessSource.
        sourceTexture = new Texture2D(graphicsDevice, vertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.Color);
        effect.Parameters[StringLookup.LoadString(-1634253687)].SetValue(positionTexture);
        effect.Parameters[StringLookup.LoadString(-1634253600)].SetValue(normalTexture);
        effect.Parameters[StringLookup.LoadString(-1634222728)].SetValue(blendWeightTexture);
        effect.Parameters[StringLookup.LoadString(-1634253571)].SetValue(blendIndexTexture);
        morphParameter = effect.Parameters[StringLookup.LoadString(-1634253610)];
        morphTexture = new Texture2D(graphicsDevice, character.Bones.Count, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        bonesParameter = effect.Parameters[StringLookup.LoadString(-1634253016)];
        // One texture row per bone, four Vector4 texels across, one per matrix row. skinRows uses
        // the same layout, with bone i starting at index i*4.
        bonesTexture = new Texture2D(graphicsDevice, 4, character.Bones.Count, 1, TextureUsage.None, SurfaceFormat.Vector4);
        morphs = new Vector4[character.Bones.Count];
        defaultOffsets = new Matrix[character.Bones.Count];
        bindTransforms = new Matrix[character.Bones.Count];
        inverseBindTransforms = new Matrix[character.Bones.Count];
        localTransforms = new Matrix[character.Bones.Count];
        absoluteTransforms = new Matrix[character.Bones.Count];
        skinTransforms = new Matrix[character.Bones.Count];
        for (int i = 0; i < character.Bones.Count; i++)
        {
            // These identity and zero defaults are overwritten by UpdateBoneTextures at the end of
            // the constructor.
            skinTransforms[i] = Matrix.Identity;
            morphs[i] = Vector4.Zero;
        }
        skinRows = new Vector4[character.Bones.Count * 4];
        UpdateBoneTextures();
    }

    /// <summary>
    /// Bones are processed in list order and parent values are read from these same arrays, so a
    /// parent listed after its child would supply a stale or zero matrix.
    /// </summary>
    private void UpdateBoneTransforms()
    {
        for (int i = 0; i < character.Bones.Count; i++)
        {
            var bone = character.Bones[i];
            defaultOffsets[i] = Matrix.CreateTranslation(bone.DefaultOffset);
            // Local transform in XNA's row-vector order: the bone's scale, then its extra offset,
            // then its default offset.
            localTransforms[i] = Matrix.CreateScale(bone.LocalScale) * Matrix.CreateTranslation(bone.ExtraOffset) * defaultOffsets[i];
            Matrix parentBind = Matrix.Identity;
            Matrix parentAbsolute = Matrix.Identity;
            Matrix parentScaleInverse = Matrix.Identity;
            if (bone.Parent != null)
            {
                parentBind = bindTransforms[bone.Parent.Index];
                parentAbsolute = absoluteTransforms[bone.Parent.Index];
                Vector3 parentScale = bone.Parent.LocalScale;
                // The parent's absolute transform begins with the parent's scale, so multiplying
                // by its inverse cancels it, and parent scale does not pass to children. A zero
                // scale component gives an infinite factor.
                parentScaleInverse = Matrix.CreateScale(Vector3.One / parentScale);
            }
            // The bind transform uses offsets only. With no scale and no extra offset, absolute
            // equals bind and the skin matrix is the identity.
            bindTransforms[i] = defaultOffsets[i] * parentBind;
            inverseBindTransforms[i] = Matrix.Invert(bindTransforms[i]);
            absoluteTransforms[i] = localTransforms[i] * parentScaleInverse * parentAbsolute;
            skinTransforms[i] = inverseBindTransforms[i] * absoluteTransforms[i];
        }
    }

    private void UpdateBoneTextures()
    {
        UpdateBoneTransforms();
        for (int i = 0; i < character.Bones.Count; i++)
        {
            // Each skin matrix fills the four consecutive slots starting at i*4.
            CopyMatrixRows(skinTransforms[i], skinRows, i * 4);
            // w is 0 for morphs.
            morphs[i] = new Vector4(character.Bones[i].Morph, 0f);
        }
        bonesTexture.SetData(skinRows);
        morphTexture.SetData(morphs);
    }

    public void RenderSkin()
    {
        // Textures are unbound first because XNA refuses SetData on a texture still set on the
        // device.
        XnaBitmapConverter.UnbindAllTextures(device);
        UpdateBoneTextures();
        bonesParameter.SetValue(bonesTexture);
        morphParameter.SetValue(morphTexture);
        // Alpha blending is off so output values are written unmodified.
        device.RenderState.AlphaBlendEnable = false;
        BindTarget();
        // The second output is attached after BindTarget and detached after RestoreTarget.
        device.SetRenderTarget(1, renderTarget);
        ProcessSource((TextureSurface)sourceTexture);
        RestoreTarget();
        device.SetRenderTarget(1, null);
    }
}
