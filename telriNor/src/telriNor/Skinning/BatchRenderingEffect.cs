/*
 * Typed wrapper over a compiled shader effect for batch rendering, built on an existing effect and
 * then handed to BindParameters. Callers work through the public fields to set clip corners, cell
 * scale, Kinect plane distances, palette and layer arrays, camera, light and texture inputs, and
 * to pick among five techniques.
 */
using Microsoft.Xna.Framework.Graphics;

namespace telriNor.Skinning
{
  class BatchRenderingEffect : Effect
  {
    /// <summary>
    /// The new instance is passed as both arguments of BindParameters; no field in this class is
    /// assigned anywhere else in its own code.
    /// </summary>
    public BatchRenderingEffect(Effect source) : base(source.GraphicsDevice, source)
    {
      telriNor.XnaIntegration.EffectParameterWrapper.BindParameters(this, this);
    }

    public Vector2ParameterWrapper CellScale;

		public Vector2ParameterWrapper LeftTopClip;
		public Vector2ParameterWrapper RightBottomClip;
    
    public EffectFloatParameter Alpha;

    public EffectFloatParameter KinectFarPlaneDistance;
    public EffectFloatParameter KinectNearPlaneDistance;

    /// <summary>
    /// Each int size parameter is declared beside its array parameter: palette size with
    /// ColorPalette, layer count with LayerDepth.
    /// </summary>
    public IntEffectParameter MaxColorPaletteSize;
    public EffectParameter ColorPalette;

    public IntEffectParameter MaxLayers;
    public EffectParameter LayerDepth;

    public MatrixParameterWrapper ViewProjection;

    public Vector3ParameterWrapper CameraPosition;
    public Vector3ParameterWrapper CameraDirection;
    public EffectFloatParameter CameraCoord;

    public Vector3ParameterWrapper LightPosition;

    public ColorParameterWrapper DiffuseLightColor;
    public ColorParameterWrapper AmbientLightColor;

    public Texture2DParameterWrapper PositionsTexture;
    public Texture2DParameterWrapper NormalsTexture;
    public Texture2DParameterWrapper CellCoordsTexture;

    public Texture2DParameterWrapper UVShiftTexture;

    public Texture2DParameterWrapper BackgroundTexture;
    public Texture2DParameterWrapper ForegroundTexture;

    public Texture2DParameterWrapper DiffuseTexture;

    /// <summary>
    /// The Z-suffixed techniques mirror MainTechnique and XORTechnique; only the XOR technique has
    /// an FP variant.
    /// </summary>
    public EffectTechnique MainTechnique;
    public EffectTechnique XORTechnique;
    public EffectTechnique XORTechnique_FP;

    public EffectTechnique MainTechniqueZ;
    public EffectTechnique XORTechniqueZ;
  }
}
