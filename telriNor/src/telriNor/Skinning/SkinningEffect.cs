using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace telriNor.Skinning
{
  /// <summary>
  /// Holds handles to the parameters and techniques of the skinned character shader.
  /// </summary>
  public class SkinningEffect : Effect
  {
    public EffectFloatParameter Alpha;

    public IntEffectParameter MaxColorPaletteSize;
    public EffectParameter ColorPalette;

    /// <summary>
    /// The Max fields give the array capacities for morph weights and bone data.
    /// </summary>
    public IntEffectParameter MaxMorphTargets;
    public EffectParameter MorphWeights;

    public IntEffectParameter MaxBones;
    public EffectParameter BoneTransforms;
    public EffectParameter BoneMorphs;

    public Matrix2 WorldViewProjection;
    public Matrix2 WorldInverseTranspose;
    /// <summary>
    /// Used to map positions into the light's projection space.
    /// </summary>
    public Matrix2 WorldViewToLightProjection;

    public Vector32 InverseLightDirection;

    public Color2 LightColor;
    public Color2 AmbientLightColor;

    public Texture2D2 MorphTargetsTexture;

    public Texture2D2 BackgroundTexture;
    public Texture2D2 ForegroundTexture;

    public EffectTechnique SkinnedTechnique;
    public EffectTechnique MorphableTechnique;

    /// <summary>
    /// XOR technique variants for plain skinned and morphable meshes.
    /// </summary>
    public EffectTechnique XORTechnique;
    public EffectTechnique MorphableXORTechnique;
  }
}
