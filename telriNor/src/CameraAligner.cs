/*
 * Estimates the floor plane under one depth camera and re-poses that camera from it. Start
 * dispatches _PointsFromRender, which collects camera-space points from a depth render. With more
 * than 50 points it dispatches _PlaneFromMSSC again and again; each step scores four random
 * three-point planes on parallel tasks and keeps the best. After cancellation or 150 steps (up to
 * 600 candidates), OnCompleted turns the best plane into the camera's rotation and height.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;
using telriNor.Optics;

sealed class CameraAligner : ProcessingStep
{
	readonly MocapContext context;
	readonly Random random;
	readonly int deviceIndex;
	Vector3[] points;
	int attempts;
	double bestScore;
	Triangle bestPlane;

	#region Methods

	public CameraAligner(MocapContext context, int deviceIndex)
	{
		this.context = context;
		this.deviceIndex = deviceIndex;
		this.random = new Random((int)DateTime.Now.Ticks);
	}

	public override void Start()
	{
		context.Scene.ProgressIndicator.SetEnabled(true);
		RefreshScene();
		InvokeOnDispatcher(new Callback(_PointsFromRender));
	}

	void _PointsFromRender()
	{
        points = GetPointsFromRender();
		// Reset before branching, so a run with 50 or fewer points reaches OnCompleted with a null
		// bestPlane and leaves the camera pose unchanged.
		attempts = 0;
		bestScore = double.MinValue;
		bestPlane = null;
        if (points.Length > 50)
        {
			RefreshScene();
            InvokeOnDispatcher(new Callback(_PlaneFromMSSC));
            return;
        }
		InvokeOnDispatcher(new Callback(OnCompleted));
	}

	void _PlaneFromMSSC()
	{
		const int RANSAC_RANGE = 4;
		if (IsCancelled || ++attempts > 150) // break with 150 attempts
		{
			InvokeOnDispatcher(new Callback(OnCompleted));
			return;
		}
        IAsyncResult[] results = new IAsyncResult[RANSAC_RANGE];
        Triangle[] tryPlanes = new Triangle[RANSAC_RANGE];
        double[] tryScores = new double[RANSAC_RANGE];
        // Each task writes only its own slot, so the arrays need no locking; the shared Random is
        // locked inside PlaneFromRandomPoints.
        Action<int> action = new Action<int>(delegate(int slot)
        {
            tryPlanes[slot] = PlaneFromRandomPoints(random);
            tryScores[slot] = ScorePlaneMSSC(tryPlanes[slot]);
        });
        // Asynchronous Calls for Better Performance
        for (int i = 0; i < RANSAC_RANGE; ++i)
        {
            // This copy is needed because a lambda capturing i would see the shared for-loop
            // variable, which could already be 4 when the task runs.
            int slot = i;
            results[i] = System.Threading.Tasks.Task.Run(() => action(slot));
        }
        for (int i = 0; i < RANSAC_RANGE; ++i)
        {
            // Waiting before reading a slot makes sure that task has written it. The strict
            // comparison keeps the earlier plane on ties, and a null candidate's MinValue score
            // never replaces anything.
            results[i].AsyncWaitHandle.WaitOne();
            // Get Max Score
            if (tryScores[i] > bestScore)
            {
                bestScore = tryScores[i];
                bestPlane = tryPlanes[i];
            }
        }
		if (attempts % 2 == 0)
			RefreshScene();
        InvokeOnDispatcher(new Callback(_PlaneFromMSSC));
	}

	protected override void OnCompleted()
	{
		if (bestPlane != null)
		{
		// adjust Kinect's Pose
			Vector3 axis = Vector3.Cross(Vector3.UnitY, bestPlane.Normal);
			// If the normal is unit length, the cross product's length is the sine of its tilt
			// from +Y; the normal's Y is positive after flipping, so the tilt is under 90 degrees.
			float angle = (float)-Math.Asin(axis.Length());
			axis.Normalize();
			context.Project.Cameras[deviceIndex].Rotation = Quaternion.CreateFromAxisAngle(axis, angle);
			context.Project.Cameras[deviceIndex].Rotation.Normalize();
			// Height is minus the plane's offset along its normal, measured from the camera origin
			// because the points came from an identity-pose render.
			context.Project.Cameras[deviceIndex].Position = new Vector3(0, -Vector3.Dot(bestPlane.VertexA, bestPlane.Normal), 3);
			context.Scene.OnCameraChanged();
		}
		context.Scene.ProgressIndicator.SetEnabled(false);
        RefreshScene();
		base.OnCompleted();
	}
	
	Triangle PlaneFromRandomPoints(Random random)
	{
		for (int i=0; i < 150; ++i)
		{
			int indexA;
			int indexB;
			int indexC;
			// System.Random is not thread-safe and four tasks call this at once, so the index
			// picks are serialised on it.
			lock (random)
			{
				indexA = random.Next(points.Length);
				do
				{
					indexB = random.Next(points.Length);
				}
				while (indexA == indexB);
				do
				{
					indexC = random.Next(points.Length);
				}
				while (indexC == indexB || indexC == indexA);
			}
			Triangle plane = new Triangle(points[indexA], points[indexB], points[indexC]);
			if (IsFacingUpCamera(plane))
			{
				// Flipped so the normal points toward +Y, which the sign tests in ScorePlaneMSSC
				// rely on.
				if (plane.Normal.Y < 0)
					plane = plane.Flipped();
				return plane;
			}
		}
		return null;
	}
	
	double ScorePlaneMSSC(Triangle plane)
	{
		if (plane == null)
			return double.MinValue;
		// Random point approch with M-estimator SAmple Consensus
		const float MIN_DIST = 0.01f;
		const float SITE_MIN_DIST = 0.05f;
		const float SITE_MIN_NEGATIVE_DIST = -0.1f;
		const float MIN_NEGATIVE_DIST = -0.2f;
		const int SITE_NEGATIVE_RANGE = -1;
		const int NEGATIVE_RANGE = -3;
		double result = 0;
		// Example: signed distances 0.005, 0.03, 0.07, 0.15, -0.15 and -0.3 add 3, 1, 0.33, 0, -1
		// and -3, so points far on the negative side are penalised and points far on the positive
		// side cost nothing.
		foreach (Vector3 point in points)
		{
			float dist = plane.SignedDistanceTo(point);
			float absDist = Math.Abs(dist);
			if (absDist < MIN_DIST)
				result += 3;
			else if (absDist < SITE_MIN_DIST)
				result += 1;
			else if (absDist < 0.1f)
				result += 0.33;
			else if (dist < MIN_NEGATIVE_DIST)
				result += NEGATIVE_RANGE;
			else if (dist < SITE_MIN_NEGATIVE_DIST)
				result += SITE_NEGATIVE_RANGE;
		}
		return result;
	}

	void RefreshScene()
	{
        context.Scene.RepaintAndPresent();
	}

	Vector3[] GetPointsFromRender()
	{
		Camera camera = context.Project.Cameras[deviceIndex].Clone();
		camera.Rotation = Quaternion.Identity;
		camera.Position = Vector3.Zero;
        RestorableTexture2D colorImage = context.Scene.PrimaryBackground[deviceIndex];
        int width = colorImage.Width;
        int height = colorImage.Height;
		Vector4[] data = new Vector4[width * height];
		using (DepthEffect depthEffect = new DepthEffect(context.GraphicsDevice, width, height))
		{
			depthEffect.ApplyCamera(colorImage, camera);
			depthEffect.GetTarget().GetTexture().GetData<Vector4>(data);
		}
		// Only the latter half of the pixel array is scanned. Two passes size the result exactly,
		// keeping pixels whose W is positive.
		int start = data.Length / 2;
        int count = 0;
        for (int i = start; i < data.Length; i++)
			if (data[i].W > 0)
				count++;
		Vector3[] result = new Vector3[count];
        count = 0;
        for (int i = start; i < data.Length; i++)  
        {
            Vector4 pt = data[i];
			if (pt.W > 0)
				result[count++] = new Vector3(pt.X, pt.Y, pt.Z);
        }
		return result;
	}

	bool IsFacingUpCamera(Triangle plane)
	{
		const float MIN_PLANE_AREA = 0.32f;
		const float MAX_NORMALIZED_PLANE_NORMAL_Y = 0.85f;
		// The plane must have an area above 0.32 and a normal within about 32 degrees of vertical,
		// so small or steep triangles are rejected.
		return plane.Area > MIN_PLANE_AREA && Math.Abs(plane.Normal.Y) > MAX_NORMALIZED_PLANE_NORMAL_Y;
	}
	#endregion
}
