/*
 * Scores a batch of candidate calibration vectors on the GPU. The constructor uploads the pattern
 * vertices as one row and the detected points as one row per image. It also allocates
 * per-candidate textures for the four transform rows and the K1/K2 pair of each image, plus a
 * render target that is vertex count wide and candidate count tall. EvaluateResiduals applies each
 * candidate's deltas to the base camera and poses captured here, uploads the results, then renders
 * once per image. After each pass it reads back one float per candidate and adds it into the
 * output.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Optics;
using telriNor.XnaIntegration;
using telriNor.Calibration;

public sealed class ReprojectionErrorEvaluator
{
    CalibrationScene m_scene;

    Texture2D m_calPatternTexture;
    Vector4[] m_texelValues;

    Texture2D m_indexedPointTexture;
    Vector2[] m_pointValues;

    Texture2D m_modelPointTexture;
    Vector4[] m_mappedPointValues;

    Texture2D m_eigenPointTexture;
    Vector2[] m_eigenPointValues;

    Texture2D m_vertexErrorTexture;
    float[] m_vertexErrorValues;

    TiledRenderPass m_errorMapEffect;
    EffectParameter m_rowVarHandle;

    Camera m_calCamera;
    Camera m_candidateCamera;
    Quaternion[] m_calRotations;
    Vector3[] m_calPositions;

    public ReprojectionErrorEvaluator(CalibrationScene scene, int candidateCount)
    {
        m_scene = scene;
        
        // The w component of 1 makes the pattern positions homogeneous points, so the translation
        // rows apply to them.
        m_texelValues = new Vector4[CalibrationPattern.UniqueVertexes.Length];
        for (int i = 0; i < CalibrationPattern.UniqueVertexes.Length; i++)
        {
            m_texelValues[i] = new Vector4(CalibrationPattern.UniqueVertexes[i].Position, 1);
        }
        m_calPatternTexture = new Texture2D(scene.GraphicsDevice, m_texelValues.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
        m_calPatternTexture.SetData(m_texelValues);

        // Image i's points start at i × vertex count. With 30 vertices, image 2 starts at element
        // 60.
        m_pointValues = new Vector2[CalibrationPattern.UniqueVertexes.Length * scene.Images.Count];
        for (int i = 0; i < scene.Images.Count; i++)
        {
            Array.Copy(m_scene.DetectedPoints[i], 0, m_pointValues, i * CalibrationPattern.UniqueVertexes.Length, CalibrationPattern.UniqueVertexes.Length);
        }
        m_indexedPointTexture = new Texture2D(scene.GraphicsDevice, m_texelValues.Length, scene.Images.Count, 1, TextureUsage.None, SurfaceFormat.Vector2);
        m_indexedPointTexture.SetData(m_pointValues);

        // Each candidate row holds four texels per image, one for each matrix row.
        m_mappedPointValues = new Vector4[scene.Images.Count * 4 * candidateCount];
        m_modelPointTexture = new Texture2D(scene.GraphicsDevice, scene.Images.Count * 4, candidateCount, 1, TextureUsage.None, SurfaceFormat.Vector4);
        m_modelPointTexture.SetData(m_mappedPointValues);

        m_eigenPointValues = new Vector2[scene.Images.Count * candidateCount];
        m_eigenPointTexture = new Texture2D(scene.GraphicsDevice, scene.Images.Count, candidateCount, 1, TextureUsage.None, SurfaceFormat.Vector2);
        m_eigenPointTexture.SetData(m_eigenPointValues);

        m_vertexErrorValues = new float[CalibrationPattern.UniqueVertexes.Length * candidateCount];
        m_vertexErrorTexture = new Texture2D(scene.GraphicsDevice, CalibrationPattern.UniqueVertexes.Length, candidateCount, 1, TextureUsage.None, SurfaceFormat.Single);
        m_vertexErrorTexture.SetData(m_vertexErrorValues);
        
        m_errorMapEffect = new TiledRenderPass(scene.GraphicsDevice, StringLookup.LoadString(-1634217105), SurfaceFormat.Single, CalibrationPattern.UniqueVertexes.Length, candidateCount);

        // m_calCamera keeps the base intrinsics and m_candidateCamera is overwritten for each candidate,
        // so deltas are always added to the base and never accumulate.
        m_calCamera = scene.DefaultCamera.Clone();
        // The base poses are also copied into arrays, so every candidate's deltas start from the
        // same values.
        m_candidateCamera = scene.DefaultCamera.Clone();

        m_calRotations = new Quaternion[scene.Images.Count];
        m_calPositions = new Vector3[scene.Images.Count];
        for (int cam = 0; cam < scene.Images.Count; cam++)
        {
            m_calRotations[cam] = scene.Rotations[cam];
            m_calPositions[cam] = scene.Positions[cam];
        }

        m_errorMapEffect.GetEffect().Parameters["vertexTexture"].SetValue(m_calPatternTexture);
        m_errorMapEffect.GetEffect().Parameters["indexTexture"].SetValue(m_indexedPointTexture);
        m_errorMapEffect.GetEffect().Parameters["modelMapTexture"].SetValue(m_modelPointTexture);
        m_errorMapEffect.GetEffect().Parameters["eigenTexture"].SetValue(m_eigenPointTexture);
        m_errorMapEffect.GetEffect().Parameters["rwidth"].SetValue((float)scene.DefaultCamera.ResolutionWidth);
        m_errorMapEffect.GetEffect().Parameters["rheight"].SetValue((float)scene.DefaultCamera.ResolutionHeight);
        m_errorMapEffect.GetEffect().Parameters["aspectRatio"].SetValue(scene.DefaultCamera.AspectRatio);
        // The weight shrinks as images are added. With 5 images it is 0.05.
        m_errorMapEffect.GetEffect().Parameters["rowWeight"].SetValue(0.25f / scene.Images.Count);
        // The rowVar handle is cached because it is set again before each per-image pass.
        m_rowVarHandle = m_errorMapEffect.GetEffect().Parameters["rowVar"];
    }

    /// <summary>
    /// outList.Length sets the candidate count and must not exceed candidateCount. Errors are added
    /// into outList, so it should start at zero.
    /// </summary>
    public void EvaluateResiduals(double[][] paramList, double[] outList)
    {
        for (int q = 0; q < outList.Length; q++)
        {
            // FromVector decodes the intrinsic deltas. The pose fields are filled per image below.
            CalibrationRefiner.PoseParameters f = CalibrationRefiner.PoseParameters.FromVector(paramList[q]);
            m_candidateCamera.FieldOfView = m_calCamera.FieldOfView + f.FieldOfViewDelta;
            m_candidateCamera.PrincipalPoint = m_calCamera.PrincipalPoint + f.PrincipalPointDelta;
            m_candidateCamera.K1 = m_calCamera.K1 + f.K1Delta;
            m_candidateCamera.K2 = m_calCamera.K2 + f.K2Delta;
            m_candidateCamera.Skew = m_calCamera.Skew + f.SkewDelta;
            m_candidateCamera.PixelAspectRatio = m_calCamera.PixelAspectRatio + f.PixelAspectDelta;

            for (int cam = 0; cam < m_scene.Images.Count; cam++)
            {
                // This fills f with image cam's pose; the intrinsics were already applied to
                // m_candidateCamera above.
                CalibrationRefiner.PoseParameters.ReadPose(ref f, paramList[q], cam);
                
                Vector3 linTrans = m_calPositions[cam] + f.TranslationDelta;
                // The rotation delta multiplies the base quaternion, and the translation delta is
                // added to the base position.
                Quaternion angTrans = f.RotationDelta * m_calRotations[cam];
                // Following XNA's row-vector convention, the points are rotated, then translated,
                // then passed through the candidate's view and projection.
                Matrix cameraTransform =
                    Matrix.CreateFromQuaternion(angTrans) *
                    Matrix.CreateTranslation(linTrans) * m_candidateCamera.View * m_candidateCamera.Projection;

                // The texel offset is candidate × images × 4 + image × 4. With 3 images, candidate
                // 2 and image 1, that is 24 + 4 = 28.
                PostProcessEffect.CopyMatrixRows(cameraTransform, m_mappedPointValues, q * m_scene.Images.Count * 4 + (cam * 4));
                m_eigenPointValues[q * m_scene.Images.Count + cam] = new Vector2(m_candidateCamera.K1, m_candidateCamera.K2);
            }
        }

        // Textures are unbound first because a texture still set on the device cannot be written
        // with SetData.
        XnaBitmapConverter.UnbindAllTextures(m_scene.GraphicsDevice);
        m_modelPointTexture.SetData(m_mappedPointValues);
        m_eigenPointTexture.SetData(m_eigenPointValues);
        
        for (int cam = 0; cam < m_scene.Images.Count; cam++)
        {
            float fraction = PostProcessEffect.ToNormalized(cam, m_scene.Images.Count);
            m_rowVarHandle.SetValue(fraction);
            m_errorMapEffect.Render((TextureSurface)m_vertexErrorTexture);
            // Each per-image pass adds its values into outList, so the total accumulates over all
            // images.
            AggregateErrors(outList);
        }
    }

    private void AggregateErrors(double[] outList)
    {
        float[] results = new float[outList.Length];
        // The render target is unset so that its texture can be read back.
        m_scene.GraphicsDevice.SetRenderTarget(0, (RenderTarget2D)null);
        Texture2D t = m_errorMapEffect.GetTarget().GetTexture();
        // When the target's height matches the candidate count, the whole texture is read.
        // Otherwise only column 0, rows 0 to n-1, are copied.
        if (t.Height == results.Length)
        {
            t.GetData(results);
        }
        else
        {
            Rectangle rectangle = new Rectangle(0, 0, 1, results.Length);
            t.GetData(0, rectangle, results, 0, results.Length);
        }
        
        for (int i = 0; i < outList.Length; i++)
        {
            outList[i] += results[i];
        }
    }
}
