using Microsoft.Xna.Framework.Graphics;

namespace telriNor.Skinning
{
  /// <summary>
  /// Holds handles to the parameters and techniques of the batch rendering shader.
  /// </summary>
  class BatchRenderingEffect : Effect
  {
    public BatchRenderingEffect(Effect source) : base(source.GraphicsDevice, source)
    {
      telriNor.XnaIntegration.EffectParameterWrapper.BindParameters(this, this);
    }

    public Vector22 CellScale;

		public Vector22 LeftTopClip;
		public Vector22 RightBottomClip;
    
    public EffectFloatParameter Alpha;

    /// <summary>
    /// Far and near plane distances of the depth range.
    /// </summary>
    public EffectFloatParameter KinectFarPlaneDistance;
    public EffectFloatParameter KinectNearPlaneDistance;

    /// <summary>
    /// The Max fields give the array capacities, which bound the sizes of ColorPalette and
    /// LayerDepth.
    /// </summary>
    public IntEffectParameter MaxColorPaletteSize;
    public EffectParameter ColorPalette;

    public IntEffectParameter MaxLayers;
    public EffectParameter LayerDepth;

    public Matrix2 ViewProjection;

    public Vector32 CameraPosition;
    public Vector32 CameraDirection;
    public EffectFloatParameter CameraCoord;

    public Vector32 LightPosition;

    public Color2 DiffuseLightColor;
    public Color2 AmbientLightColor;

    public Texture2D2 PositionsTexture;
    public Texture2D2 NormalsTexture;
    public Texture2D2 CellCoordsTexture;

    public Texture2D2 UVShiftTexture;

    public Texture2D2 BackgroundTexture;
    public Texture2D2 ForegroundTexture;

    public Texture2D2 DiffuseTexture;

    public EffectTechnique MainTechnique;
    /// <summary>
    /// XOR technique variants; the _FP and Z suffixes name separate techniques that callers pick
    /// between.
    /// </summary>
    public EffectTechnique XORTechnique;
    public EffectTechnique XORTechnique_FP;

    public EffectTechnique MainTechniqueZ;
    public EffectTechnique XORTechniqueZ;
  }
}
