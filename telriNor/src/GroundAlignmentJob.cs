/*
 * Levels a camera against the floor it sees. Start clears earlier results and queues FitFloorPlane
 * on the dispatcher. That method renders per-pixel positions for the chosen camera and keeps those
 * near height zero. It weights them by how dense and central their grid cell is, then fits y =
 * slopeX·x + slopeZ·z + height by weighted least squares and queues OnCompleted. OnCompleted tilts
 * the camera so the plane's normal becomes up and sets the camera height to its distance from the
 * plane. The three nullable fields carry the fit between steps; null leaves the camera unchanged.
 */
using System;
using telriNor.MotionCapture;
using telriNor.Optics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class GroundAlignmentJob : ProcessingStep
{
    private readonly MocapContext m_context;
    /// <summary>
    /// A rendered point counts as floor only when the absolute value of its Y is below this value.
    /// </summary>
    private readonly float m_distanceThreshold;
    private readonly int m_cameraIndex;
    /// <summary>
    /// All three fields are set together when a plane fit succeeds and stay null otherwise.
    /// </summary>
    private double? m_floorSlopeX;
    private double? m_floorSlopeZ;
    private double? m_floorHeight;

    public GroundAlignmentJob(MocapContext context, float distanceThreshold, int cameraIndex)
    {
        m_context = context;
        m_cameraIndex = cameraIndex;
        m_distanceThreshold = distanceThreshold;
    }

    public override void Start()
    {
        // Cleared so that a failed fit in this run cannot reuse the plane found by an earlier run.
        m_floorSlopeX = null;
        m_floorSlopeZ = null;
        m_floorHeight = null;

        m_context.Scene.ProgressIndicator.SetEnabled(true);
        UpdateScene();

        InvokeOnDispatcher(new Action(FitFloorPlane));
    }

    private void FitFloorPlane()
    {
        Vector3[] positionsOfFlooorPoints = PositionsOfFlooorPoints;
        // With 100 or fewer points no fit is attempted, so the fields stay null and OnCompleted
        // leaves the camera alone.
        if (positionsOfFlooorPoints.Length > 100)
        {
            double[] weights = GetPointsWeights(positionsOfFlooorPoints);
            GetOffsetBestPlane(positionsOfFlooorPoints, weights);
        }

        InvokeOnDispatcher(new Callback(OnCompleted));
    }

    protected override void OnCompleted()
    {
        if (m_floorSlopeX.HasValue && m_floorSlopeZ.HasValue && m_floorHeight.HasValue)
        {
            var camera = m_context.Project.Cameras[m_cameraIndex];

            Vector3 position = camera.Position;
            Quaternion rotation = camera.Rotation;

            // This is the upward normal of the plane y − sx·x − sz·z − h = 0, before it is scaled
            // to unit length.
            Vector3 normal = new Vector3(-(float)m_floorSlopeX.Value,
                                         1.0f,
                                         -(float)m_floorSlopeZ.Value);
            normal.Normalize();
            // The length of the cross product is the sine of the tilt between up and the normal.
            // Example: sx = 0.1, sz = 0 gives normal ≈ (−0.0995, 0.995, 0), axis (0, 0, 0.0995)
            // and angle ≈ −0.0997 rad.
            Vector3 axis = Vector3.Cross(Vector3.UnitY, normal);
            float angle = -(float)Math.Asin(axis.Length());
            axis.Normalize();
            rotation = Quaternion.CreateFromAxisAngle(axis, angle) * rotation;
            rotation.Normalize();

            // The vertical gap y − (sx·x + sz·z + h) is multiplied by cos(angle), which equals
            // normal.Y = 1/√(1 + sx² + sz²). The result is the camera's perpendicular distance to
            // the plane; X and Z are kept.
            position.Y = (float)(Math.Cos(angle) * (position.Y - m_floorSlopeX.Value * position.X - m_floorSlopeZ.Value * position.Z - m_floorHeight.Value));

            camera.Position = position;
            camera.Rotation = rotation;

            m_context.Scene.OnCameraChanged();
        }

        // Runs whether or not a plane was found, so the progress indicator is always switched off.
        m_context.Scene.ProgressIndicator.SetEnabled(false);
        UpdateScene();

        base.OnCompleted();
    }

    private void UpdateScene()
    {
        m_context.Scene.RepaintAndPresent();
    }

    private Vector3[] PositionsOfFlooorPoints
    {
        get
        {
            Camera camera = m_context.Project.Cameras[m_cameraIndex];
            RestorableTexture2D mapping = m_context.Scene.PrimaryBackground[m_cameraIndex];

            int width = mapping.Width,
                height = mapping.Height;

            // Holds one Vector4 per pixel of this camera's background texture, filled from the
            // depth render.
            Vector4[] pointsData = new Vector4[width * height];

            using (var bufferGenerator = new DepthEffect(m_context.GraphicsDevice, width, height))
            {
                bufferGenerator.ApplyCamera(mapping, camera);

                bufferGenerator.GetTarget().GetTexture().GetData(pointsData);
            }

            // The first pass counts matching points so the second pass can fill an array of
            // exactly that size.
            int count = 0;
            foreach (Vector4 point in pointsData)
            {
                if (point.W > 0 && Math.Abs(point.Y) < m_distanceThreshold)
                {
                    count++;
                }
            }

            Vector3[] positions = new Vector3[count];
            count = 0;
            foreach (Vector4 point in pointsData)
            {
                if (point.W > 0 && Math.Abs(point.Y) < m_distanceThreshold)
                {
                    positions[count++] = new Vector3
                    {
                        X = point.X,
                        Y = point.Y,
                        Z = point.Z
                    };
                }
            }

            return positions;
        }
    }

    private double[] GetPointsWeights(Vector3[] positions)
    {
        float minX = Single.MaxValue,
              maxX = Single.MinValue,
              minZ = Single.MaxValue,
              maxZ = Single.MinValue;

        foreach (var position in positions)
        {
            if (position.X < minX)
            {
                minX = position.X;
            }
            if (position.X > maxX)
            {
                maxX = position.X;
            }

            if (position.Z < minZ)
            {
                minZ = position.Z;
            }
            if (position.Z > maxZ)
            {
                maxZ = position.Z;
            }
        }

        // Each axis range is split into ten steps. The maximum value lands on index 10, hence the
        // 11×11 grid. Example: minX = 0, maxX = 5 gives step 0.5, and x = 5 maps to index 10.
        float widthStep = (maxX - minX) / 10.0f,
              heightStep = (maxZ - minZ) / 10.0f;

        // When every point shares one X (or one Z), the range is zero. Step 1 then maps them all
        // to index 0 instead of dividing by zero.
        if (widthStep < Single.Epsilon)
        {
            widthStep = 1.0f;
        }
        if (heightStep < Single.Epsilon)
        {
            heightStep = 1.0f;
        }

        int[,] histogram = new int[11, 11];

        foreach (var position in positions)
        {
            var id1 = ScalarToIndex(minX, widthStep, position.X);
            var id2 = ScalarToIndex(minZ, heightStep, position.Z);
            histogram[id1, id2]++;
        }

        double[] weights = new double[positions.Length];
        int index = 0;

        foreach (var position in positions)
        {
            int id1 = ScalarToIndex(minX, widthStep, position.X),
                id2 = ScalarToIndex(minZ, heightStep, position.Z);

            int ray = histogram[id1, id2];
            // Points in cells with five or fewer points weigh 0. Denser cells give each point
            // 100/count, so every such cell totals 100 before scaling. If every cell is sparse,
            // all weights are 0 and the plane fit yields null.
            double v =  ray > 5 ? 100.0 / ray : 0.0;

            // Index 5 on each axis keeps full weight, and each step away removes 5%, down to 0.75
            // at index 0 or 10. Example: cell (0,5) with 20 points gives 5 × 0.75 × 1 = 3.75, or
            // 4.875 after the 1.3 factor for Y < 0.
            v *= 1.0 - 0.05 * Math.Abs(id1 - 5);
            v *= 1.0 - 0.05 * Math.Abs(id2 - 5);

            if (position.Y < 0)
            {
                v *= 1.3;
            }

            weights[index++] = v;
        }

        return weights;
    }

    private static int ScalarToIndex(float min, float length, float scalar)
    {
        // Example: min 0, step 0.5, scalar 1.2 gives floor(2.4) = 2.
        return (int)Math.Floor((scalar - min) / length);
    }

    /// <summary>
    /// Weighted least-squares line y = slope·x + intercept. Slope is (W·Σwxy − Σwx·Σwy)/(W·Σwxx −
    /// (Σwx)²). It sets only slopeX and height, leaving slopeZ as it was.
    /// </summary>
    private void GetOffsetBestLine(Vector2[] positions, double[] weights)
    {
        double yOffset = 0.0f,
               xOffset = 0.0f,
               wSum = 0.0f,
               xySum = 0.0f,
               xxSum = 0.0f;

        for (int index = 0; index < positions.Length; index++)
        {
            Vector2 position = positions[index];
            double weight = weights[index];

            yOffset += position.Y * weight;
            xOffset += position.X * weight;
            wSum += weight;
            xySum += position.X * position.Y * weight;
            xxSum += position.X * position.X * weight;
        }

        double denominator = wSum * xxSum - xOffset * xOffset;
        if (Math.Abs(denominator) > Double.Epsilon)
        {
            m_floorSlopeX = (wSum * xySum - xOffset * yOffset) / denominator;
            m_floorHeight = (yOffset * xxSum - xySum * xOffset) / denominator;
        }
        else
        {
            m_floorHeight = m_floorSlopeX = null;
        }
    }

    private void GetOffsetBestPlane(Vector3[] positions, double[] weights)
    {
        double xOffset = 0.0f,
               zOffset = 0.0f,
               yOffset = 0.0f,
               xxSum = 0.0f,
               yySum = 0.0f,
               zzSum = 0.0f,
               xySum = 0.0f,
               xzSum = 0.0f,
               yzSum = 0.0f,
               wSum = 0.0f;

        for (int index = 0; index < positions.Length; index++)
        {
            Vector3 position = positions[index];
            double weight = weights[index];

            xOffset += position.X * weight;
            yOffset += position.Y * weight;
            zOffset += position.Z * weight;
            xxSum += position.X * position.X * weight;
            yySum += position.Y * position.Y * weight;
            zzSum += position.Z * position.Z * weight;
            xySum += position.X * position.Y * weight;
            xzSum += position.X * position.Z * weight;
            yzSum += position.Y * position.Z * weight;
            wSum += weight;
        }

        // Determinant Sxx·Szz − Sxz² of the centred normal equations, where Sxx = W·Σwxx − (Σwx)²
        // and so on. It is zero when the weighted points lie on a line in XZ or the total weight
        // is 0.
        double midSum = wSum * xzSum - xOffset * zOffset,
               denominator = (wSum * xxSum - xOffset * xOffset)
                             * (wSum * zzSum - zOffset * zOffset) -
                             midSum * midSum;
        // Double.Epsilon is the smallest positive double, so this rejects only a zero or vanishing
        // determinant.
        if (Math.Abs(denominator) > Double.Epsilon)
        {
            // Cramer's rule gives slopeX = (Sxy·Szz − Sxz·Szy)/D. The expression is written with
            // both factors negated, which cancels.
            m_floorSlopeX = (((yOffset * zOffset - wSum * yzSum)
                                        * (wSum * xzSum - xOffset * zOffset) -
                                        (xOffset * yOffset - wSum * xySum)
                                        * (wSum * zzSum - zOffset * zOffset))) / denominator;

            m_floorSlopeZ = ((xOffset * yOffset - xySum * wSum)
                                      * (wSum * xzSum - xOffset * zOffset) -
                                      (yOffset * zOffset - wSum * yzSum)
                                      * (wSum * xxSum - xOffset * xOffset)) / denominator;

            // The height is chosen so the plane passes through the weighted mean point.
            m_floorHeight = (yOffset - m_floorSlopeX.Value * xOffset - m_floorSlopeZ.Value * zOffset) / wSum;
        }
        else
        {
            m_floorSlopeX = null;
            m_floorSlopeZ = null;
            m_floorHeight = null;
        }
    }
}
