using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Calibration;
using telriNor.Optics;

/// <summary>
/// Renders the calibration pattern of image PatternIndex under candidate parameters and compares it
/// with the image set by SetSecondaryTexture. A parameter vector holds the intrinsic deltas (field
/// of view, then the principal point, skew, K1, K2 and pixel aspect when enabled), then image
/// PatternIndex's translation and yaw/pitch/roll delta from BasePositions/BaseRotations.
/// </summary>
public sealed class CalibrationRefiner : TiledRenderer
{
    public static bool EnablePrincipalPoint;
    public static bool EnableSkew;
    public static bool EnableRadialDistortion;
    public static bool EnableK2;
    public static bool EnablePixelAspect;

    /// <summary>The intrinsics the deltas are added to.</summary>
    public float FieldOfViewDeg;
    public Vector2 PrincipalPointDelta;
    public float SkewDelta;
    public float PixelAspectDelta;
    public float K1Delta;
    public float K2Delta;
    public Vector3[] BasePositions;
    public Quaternion[] BaseRotations;
    public int PatternIndex;

    private readonly CalibrationScene scene;
    private readonly CalibrationPattern pattern;

    public CalibrationRefiner(CalibrationScene scene, int width, int height)
        : base(scene, width, height, "CalibrationRefiner")
    {
        this.scene = scene;
        this.pattern = new CalibrationPattern(scene);
    }

    /// <summary>
    /// Writes the intrinsics and the pose of image PatternIndex given by the parameters into the
    /// scene.
    /// </summary>
    public void CommitPose(double[] parameters)
    {
        PoseParameters f = PoseParameters.FromVector(parameters);
        ApplyIntrinsics(f, scene.DefaultCamera);
        scene.Positions[PatternIndex] = BasePositions[PatternIndex] + f.TranslationDelta;
        scene.Rotations[PatternIndex] = f.RotationDelta * BaseRotations[PatternIndex];
        scene.Projection = scene.DefaultCamera.Projection;
    }

    /// <summary>
    /// The difference between the pattern as the scene now shows it and the image.
    /// </summary>
    public double ComputeError()
    {
        return ComputeProjection(new double[1][])[0];
    }

    protected override void RenderTile(double[] parameters)
    {
        Camera camera = scene.DefaultCamera;
        Matrix world = scene.GetImageTransform(PatternIndex);
        if (parameters != null)
        {
            PoseParameters f = PoseParameters.FromVector(parameters);
            camera = camera.Clone();
            ApplyIntrinsics(f, camera);
            world = Matrix.CreateFromQuaternion(f.RotationDelta * BaseRotations[PatternIndex]) *
                Matrix.CreateTranslation(BasePositions[PatternIndex] + f.TranslationDelta);
        }
        pattern.Draw(world, camera.View, camera.Projection, camera.K1, camera.K2);
    }

    private void ApplyIntrinsics(PoseParameters f, Camera camera)
    {
        camera.FieldOfView = FieldOfViewDeg + f.FieldOfViewDelta;
        camera.PrincipalPoint = PrincipalPointDelta + f.PrincipalPointDelta;
        camera.Skew = SkewDelta + f.SkewDelta;
        camera.PixelAspectRatio = PixelAspectDelta + f.PixelAspectDelta;
        camera.K1 = K1Delta + f.K1Delta;
        camera.K2 = K2Delta + f.K2Delta;
    }

    /// <summary>
    /// One candidate decoded from a parameter vector; each parameter spans [-1, 1].
    /// </summary>
    public struct PoseParameters
    {
        public float FieldOfViewDelta;
        public Vector2 PrincipalPointDelta;
        public float K1Delta;
        public float K2Delta;
        public float SkewDelta;
        public float PixelAspectDelta;
        public Vector3 TranslationDelta;
        public Quaternion RotationDelta;

        /// <summary>The number of intrinsic parameters the enable flags give.</summary>
        public static int IntrinsicCount
        {
            get
            {
                return 1 + (EnablePrincipalPoint ? 2 : 0) + (EnableSkew ? 1 : 0) +
                    (EnableRadialDistortion ? (EnableK2 ? 2 : 1) : 0) + (EnablePixelAspect ? 1 : 0);
            }
        }

        /// <summary>
        /// Reads the intrinsic deltas (degrees for the field of view) and the pose of image 0.
        /// </summary>
        public static PoseParameters FromVector(double[] v)
        {
            var f = new PoseParameters();
            int i = 0;
            f.FieldOfViewDelta = 10f * (float)v[i++];
            if (EnablePrincipalPoint)
                f.PrincipalPointDelta = new Vector2((float)v[i++], (float)v[i++]) * 0.1f;
            if (EnableSkew)
                f.SkewDelta = 0.1f * (float)v[i++];
            if (EnableRadialDistortion)
            {
                f.K1Delta = 0.5f * (float)v[i++];
                if (EnableK2)
                    f.K2Delta = 0.5f * (float)v[i++];
            }
            if (EnablePixelAspect)
                f.PixelAspectDelta = 0.1f * (float)v[i++];
            ReadPose(ref f, v, 0);
            return f;
        }

        /// <summary>
        /// Reads the translation (units) and rotation (radians) deltas of one image.
        /// </summary>
        public static void ReadPose(ref PoseParameters f, double[] v, int image)
        {
            int i = IntrinsicCount + 6 * image;
            f.TranslationDelta = new Vector3((float)v[i], (float)v[i + 1], (float)v[i + 2]) * 0.5f;
            f.RotationDelta = Quaternion.CreateFromYawPitchRoll(0.5f * (float)v[i + 3], 0.5f * (float)v[i + 4], 0.5f * (float)v[i + 5]);
        }
    }
}
